/*
 * Checks the expected behavior of JsonFunctions through xunit facts, one behavior per fact. ToJson
 * is expected to key row lists by table name, and JsonToDataTable to build string columns from
 * JSON object rows. The helpers Table, Rows and ColumnNames build small inputs and unwrap outputs
 * so each assertion reads one value. The facts share no state, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;
using JF = JsonFunctions.JsonFunctions;

namespace JsonFunctions.Tests
{
    public class JsonFunctionsTests
    {
        /// <summary>
        /// Builds a table with one int column "id" and adds one row per value, so calling it with
        /// no values gives a table with no rows.
        /// </summary>
        private static DataTable Table(string name, params object[] values)
        {
            DataTable table = new DataTable(name);
            table.Columns.Add("id", typeof(int));
            foreach (object value in values)
                table.Rows.Add(value);
            return table;
        }

        /// <summary>
        /// The cast fails if the value under key is not a list of row dictionaries, and a missing
        /// key throws before the cast.
        /// </summary>
        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> output, string key)
        {
            return (List<Dictionary<string, object>>)output[key];
        }

        [Fact]
        public void ToJsonTableKeysRowsByTableName()
        {
            // Two rows come back under "people", and the second row's id is 2.
            List<Dictionary<string, object>> rows = Rows(JF.ToJson(Table("people", 1, 2)), "people");
            Assert.Equal(2, rows.Count);
            Assert.Equal(2, rows[1]["id"]);
        }

        [Fact]
        public void ToJsonTableConvertsDateTimeAndBooleanColumns()
        {
            DataTable table = new DataTable("t");
            table.Columns.Add("when", typeof(DateTime));
            table.Columns.Add("flag", typeof(bool));
            table.Rows.Add(new DateTime(2015, 3, 7, 14, 5, 0), true);
            // A row of DBNull values checks the fallbacks: an empty string for a date and false
            // for a flag.
            table.Rows.Add(DBNull.Value, DBNull.Value);

            List<Dictionary<string, object>> rows = Rows(JF.ToJson(table), "t");
            Assert.Equal("2015-03-07T14:05:00", rows[0]["when"]);
            Assert.Equal(true, rows[0]["flag"]);
            Assert.Equal("", rows[1]["when"]);
            Assert.Equal(false, rows[1]["flag"]);
        }

        [Fact]
        public void ToJsonTableUsesDataKeyForDefaultNamesAndNullForNoRows()
        {
            // The empty name, a padded upper-case " TABLE " and "table" are all expected to come
            // out under the key "data".
            foreach (string name in new[] { "", " TABLE ", "table" })
                Assert.True(JF.ToJson(Table(name, 1)).ContainsKey("data"), name);

            // A table with no rows still gets its key, but the value is null rather than an empty
            // list.
            Dictionary<string, object> empty = JF.ToJson(Table("none"));
            Assert.True(empty.ContainsKey("none"));
            Assert.Null(empty["none"]);
        }

        [Fact]
        public void ToJsonDataSetKeysEachTable()
        {
            DataSet data = new DataSet();
            data.Tables.Add(Table("a", 1));
            data.Tables.Add(Table("b", 2, 3));

            Dictionary<string, object> output = JF.ToJson(data);
            Assert.Single(Rows(output, "a"));
            Assert.Equal(2, Rows(output, "b").Count);
        }

        [Fact]
        public void ToJsonDataSetThrowsForTwoDefaultNamedTables()
        {
            DataSet data = new DataSet();
            // By the earlier fact both names fall to "data", so a second table with the same key
            // is expected to throw.
            data.Tables.Add(Table("Table", 1));
            data.Tables.Add(Table("table", 2));
            Assert.Throws<ArgumentException>(() => JF.ToJson(data));
        }

        [Fact]
        public void ToJsonRowsKeysSelectedRowsByTheirTable()
        {
            // The filter keeps ids 2 and 3, and their table name "people" still supplies the key.
            DataRow[] selected = Table("people", 1, 2, 3).Select("id > 1");
            List<Dictionary<string, object>> rows = Rows(JF.ToJson(selected), "people");
            Assert.Equal(new object[] { 2, 3 }, rows.ConvertAll(r => r["id"]));
        }

        [Fact]
        public void ToJsonRowsHandlesNoRowsAndMixedTables()
        {
            // Both a null array and an empty array give an empty dictionary with no key at all.
            Assert.Empty(JF.ToJson((DataRow[])null));
            Assert.Empty(JF.ToJson(new DataRow[0]));

            DataTable other = new DataTable("other");
            other.Columns.Add("name", typeof(string));
            other.Rows.Add("x");
            // The key comes from the first row's table, yet each row keeps only its own table's
            // columns.
            DataRow[] mixed = { Table("first", 1).Rows[0], other.Rows[0] };

            List<Dictionary<string, object>> rows = Rows(JF.ToJson(mixed), "first");
            Assert.Equal(new[] { "id" }, rows[0].Keys);
            Assert.Equal(new[] { "name" }, rows[1].Keys);
        }

        [Fact]
        public void JsonToDataTableReadsRowsOfArrayKeysAsStrings()
        {
            // Columns appear in the order their keys are first seen: "total" at the top, then "a"
            // and "n" from the array items. Rows come only from array elements, so "total" stays
            // DBNull and the number 2 is stored as "2".
            DataTable table = JF.JsonToDataTable("{\"total\":2,\"rows\":[{\"a\":\"x\",\"n\":1},{\"a\":\"y\",\"n\":2}]}");

            Assert.Equal(new[] { "total", "a", "n" }, ColumnNames(table));
            foreach (DataColumn column in table.Columns)
                Assert.Equal(typeof(string), column.DataType);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(DBNull.Value, table.Rows[0]["total"]);
            Assert.Equal("y", table.Rows[1]["a"]);
            Assert.Equal("2", table.Rows[1]["n"]);
        }

        [Fact]
        public void JsonToDataTableReadsTopLevelArrayOfObjects()
        {
            // With an array root, each object's arrays add rows, and their new keys add columns in
            // order.
            DataTable table = JF.JsonToDataTable("[{\"rows\":[{\"a\":\"1\"}]},{\"rows\":[{\"b\":\"2\"}]}]");

            Assert.Equal(new[] { "a", "b" }, ColumnNames(table));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("1", table.Rows[0]["a"]);
            Assert.Equal("2", table.Rows[1]["b"]);
        }

        [Fact]
        public void JsonToDataTableStoresBlanksAsNullObjectsAsJsonAndIgnoresKeyCase()
        {
            // A blank string and a JSON null both store DBNull. A nested object is kept as its
            // JSON text, and "A" fills the existing column "a".
            DataTable table = JF.JsonToDataTable("{\"rows\":[{\"a\":\" \",\"b\":null,\"c\":{\"d\":1}},{\"A\":\"z\"}]}");

            Assert.Equal(new[] { "a", "b", "c" }, ColumnNames(table));
            Assert.Equal(DBNull.Value, table.Rows[0]["a"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["b"]);
            Assert.Equal("{\"d\":1}", table.Rows[0]["c"]);
            Assert.Equal("z", table.Rows[1]["a"]);
        }

        [Fact]
        public void JsonToDataTableThrowsForNonObjectElementOrRoot()
        {
            // The number 5 inside an array, or a bare number as the root, is expected to throw
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => JF.JsonToDataTable("{\"rows\":[{\"a\":\"1\"},{\"a\":\"2\"}],\"more\":[{\"a\":\"3\"},5,{\"a\":\"4\"}]}"));
            Assert.Throws<InvalidCastException>(() => JF.JsonToDataTable("42"));
        }

        [Fact]
        public void JsonToDataTableGivesNoColumnsForInvalidTextOrNull()
        {
            // Unparsable text and the literal null both give an empty table.
            foreach (string input in new[] { "{not json", "null" })
            {
                DataTable table = JF.JsonToDataTable(input);
                Assert.Empty(table.Columns);
                Assert.Empty(table.Rows);
            }
        }

        /// <summary>
        /// Returns names in column order so that assertions also check the order.
        /// </summary>
        private static string[] ColumnNames(DataTable table)
        {
            List<string> names = new List<string>();
            foreach (DataColumn column in table.Columns)
                names.Add(column.ColumnName);
            return names.ToArray();
        }
    }
}

/*
 * Converts between ADO.NET data and JSON-shaped structures in both directions. The ToJson
 * overloads turn a DataTable, DataSet or DataRow array into a dictionary keyed by table name (or
 * "data"). Each value is a list of per-row dictionaries built by the RowsToDictionary helpers,
 * with DateTime columns rewritten as sortable text and Boolean columns coerced so that empty
 * values become false. JsonToDataTable goes the other way: it parses text with
 * JavaScriptSerializer, builds string columns with createDataTable, then adds rows with fillData
 * for each object, so columns must be created before filling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Script.Serialization;
using System.Data.SqlClient;


namespace JsonFunctions
{
    /// <summary>
    /// Holds only static members and no fields, so every call works on its own arguments alone.
    /// </summary>
    public class JsonFunctions
    {
        /// <summary>
        /// 将DataTable转成Dictionary输出
        /// </summary>
        /// <param name="table">要转换的表</param>
        /// <returns>转换后的输出</returns>
        private static List<Dictionary<string, object>> RowsToDictionary(DataTable table)
        {
            // Builds one dictionary per row, keyed by column name; DBNull in ordinary columns is
            // kept as is, while in a Boolean column DBNull prints as an empty string and so
            // becomes false.
            List<Dictionary<string, object>> outP = new List<Dictionary<string, object>>();
            Dictionary<string, object> drow;
            foreach (DataRow dr in table.Rows)
            {
                drow = new Dictionary<string, object>();
                for (int col = 0; col < table.Columns.Count; col++)
                {
                    // Columns are matched by their declared type name. A DateTime value is
                    // re-parsed from its text form and written in the "s" pattern
                    // (yyyy-MM-ddTHH:mm:ss); text that fails to parse is passed through unchanged.
                    if (table.Columns[col].DataType.Name.ToLower() == "datetime")
                        drow.Add(table.Columns[col].ColumnName, GetFormatedDateTime(dr[col].ToString()));
                    else if (table.Columns[col].DataType.Name.ToLower() == "boolean")
                        drow.Add(table.Columns[col].ColumnName, dr[col].ToString().Trim() != "" ? Convert.ToBoolean(dr[col].ToString()) : false);
                    else
                        drow.Add(table.Columns[col].ColumnName, dr[col]);
                }
                outP.Add(drow);
            }
            // An empty table yields null rather than an empty list, so callers see the table's key
            // mapped to null.
            if (table.Rows.Count == 0)
                outP = null;
            return outP;
        }

        /// <summary>
        /// Same conversion for a loose set of rows; each row reads columns from its own Table, so
        /// rows from different tables keep their own column sets.
        /// </summary>
        private static List<Dictionary<string, object>> RowsToDictionary(DataRow[] drArray)
        {
            List<Dictionary<string, object>> outP = new List<Dictionary<string, object>>();
            Dictionary<string, object> drow;
            foreach (DataRow dr in drArray)
            {
                drow = new Dictionary<string,object>();
                for (int col = 0; col <  dr.Table.Columns.Count; col++)
                {
                    if (dr.Table.Columns[col].DataType.Name.ToLower() == "datetime")
                        drow.Add(dr.Table.Columns[col].ColumnName, GetFormatedDateTime(dr[col].ToString()));
                    else if (dr.Table.Columns[col].DataType.Name.ToLower() == "boolean")
                        drow.Add(dr.Table.Columns[col].ColumnName, dr[col].ToString().Trim() != "" ? Convert.ToBoolean(dr[col].ToString()) : false);
                    else
                        drow.Add(dr.Table.Columns[col].ColumnName, dr[col]);                    
                }
                outP.Add(drow);
            }
            // An empty array gives null, matching the DataTable overload.
            if (drArray.Length == 0)
                outP = null;
            return outP;
        }


        /// <summary>
        /// 将DataTable转成Dictionary输出
        /// </summary>
        /// <param name="table">要转换的表</param>
        /// <returns>转换后的输出</returns>
        public static Dictionary<string, object> ToJson(DataTable table)
        {
            Dictionary<string, object> outP = new Dictionary<string, object>();
            // A blank name, or "Table" in any case or with surrounding spaces, counts as unnamed
            // and is stored under "data"; otherwise the original untrimmed name is the key.
            if (table.TableName.ToLower().Trim() != "" && table.TableName.ToLower().Trim() != "table")
                outP.Add(table.TableName, RowsToDictionary(table));
            else
                outP.Add("data", RowsToDictionary(table));
            return outP;
        }

        /// <summary>
        /// 将DataSet转成Dictionary输出
        /// </summary>
        /// <param name="data">要转换的数据集</param>
        /// <returns>转换后的输出</returns>
        public static Dictionary<string, object> ToJson(DataSet data)
        {
            Dictionary<string, object> outP = new Dictionary<string, object>();
            // Each table adds one key. Two tables resolving to the same key, such as two unnamed
            // tables both mapping to "data", make Dictionary.Add throw ArgumentException.
            foreach (DataTable table in data.Tables)
            {
                if (table.TableName.ToLower().Trim() != "" && table.TableName.ToLower().Trim() != "table")
                    outP.Add(table.TableName, RowsToDictionary(table));
                else
                    outP.Add("data", RowsToDictionary(table));
            }
            return outP;
        }
        /// <summary>
        /// 将DataRow[]转成Dictionary输出
        /// </summary>
        /// <param name="drArray">要转换的行集合</param>
        /// <returns>转换后的输出</returns>
        public static Dictionary<string, object> ToJson(DataRow[] drArray)
        {
            Dictionary<string, object> outP = new Dictionary<string, object>();
            // Null or empty input returns an empty dictionary rather than one holding null.
            if (drArray != null && drArray.Length > 0)
            {
                // The key is chosen from the first row's table only, even if later rows belong to
                // other tables.
                DataTable table = drArray[0].Table;
                if (table.TableName.ToLower().Trim() != "" && table.TableName.ToLower().Trim() != "table")
                    outP.Add(table.TableName, RowsToDictionary(drArray));
                else
                    outP.Add("data", RowsToDictionary(drArray));
                table = null;
            }
            return outP;
        }

        private static string GetFormatedDateTime(string input)
        {
            string output = "";
            try
            {
                // Output starts as the input, so blank text and text that DateTime.Parse rejects
                // both come back unchanged, and the catch swallows the parse error. Parsing uses
                // the current culture, as does the DateTime ToString that produced the text.
                output = input;
                if(input.Trim() != "")
                    output = DateTime.Parse(input).ToString("s");
            }
            catch { }
            return output;
        }

        /// <summary>
        /// Invalid JSON or a literal null gives a table with no columns; a non-object root or
        /// element, or a value that a string column cannot hold, throws to the caller.
        /// </summary>
        public static DataTable JsonToDataTable(string input)
        {
            DataTable dtJson = new DataTable();

            // Input is parsed once here as a check and again below; text that fails to parse or
            // parses to null returns the empty table.
            if (!CheckIfValidJSONFormat(input)) return dtJson;
            try
            {
                Object obj = new JavaScriptSerializer().DeserializeObject(input);

                if (obj != null)
                {
                    // JavaScriptSerializer yields object[] for a JSON array and Dictionary<string,
                    // object> for a JSON object, which these casts rely on.
                    if (obj.GetType().IsArray) //如果是数组类型，表示字符串的是多条记录
                    {
                        object[] objArray = (object[])obj;
                        if (objArray.Length > 0)
                        {
                            // For a root array, each element object is handled in turn, columns
                            // first and then rows. Columns added by a later element stay empty in
                            // rows already added.
                            for (int i = 0; i < objArray.Length; i++)
                            {
                                Dictionary<string, Object> DicObj = (Dictionary<string, Object>)objArray[i];
                                createDataTable(DicObj, ref dtJson);
                                fillData(DicObj, ref dtJson);
                            }
                        }
                    }
                    else //此表示字符串记录为单条记录
                    {
                        Dictionary<string, Object> DicObj = (Dictionary<string, Object>)obj;
                        // Trace: {"rows":[{"a":"x"},{"b":"y"}],"n":"z"} yields columns a, b and n
                        // and two rows (a="x"; b="y"), while n gets no value because only
                        // array-valued properties produce rows. An object with no array property
                        // yields columns but zero rows.
                        createDataTable(DicObj, ref dtJson);
                        fillData(DicObj, ref dtJson);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return dtJson;
        }
        private static void fillData(Dictionary<string, Object> DicObj, ref DataTable dtJson)
        {
            try
            {
                // Every key read below is already a column, because createDataTable ran on the
                // same dictionary first.
                if (DicObj != null && DicObj.Count > 0)
                {
                    // Several array properties all feed rows into the same table, one row per
                    // element, in the order the properties are enumerated.
                    foreach (string szKey in DicObj.Keys)
                    {
                        // Each element of the array must be a JSON object; any other element makes
                        // the cast throw to the caller.
                        if (DicObj[szKey] != null && DicObj[szKey].GetType().IsArray) //此表示子Json数据类型
                        {
                            object[] rows = (object[])DicObj[szKey];
                            for (int i = 0; i < rows.Length; i++)
                            {
                                DataRow dr = dtJson.NewRow();
                                Dictionary<string, Object> lineRow = (Dictionary<string, Object>)rows[i];
                                foreach (string key in lineRow.Keys)
                                {
                                    if (lineRow[key] != null)
                                    {
                                        // Null values and strings that are empty or only
                                        // whitespace are stored as null.
                                        if (lineRow[key].ToString().Trim() != "")
                                        {
                                            // A nested JSON object is recognised by its generic
                                            // type name and stored as its JSON text, so it fits
                                            // the string column.
                                            if (lineRow[key].GetType().Name == "Dictionary`2")
                                                dr[key] = new JavaScriptSerializer().Serialize(lineRow[key]);
                                            else
                                                dr[key] = lineRow[key];
                                        }
                                        else
                                            dr[key] = null;
                                    }
                                    else
                                        dr[key] = null;
                                }
                                lineRow = null;
                                dtJson.Rows.Add(dr);
                            }
                            rows = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void createDataTable(Dictionary<string, Object> DicObj, ref DataTable dtJson)
        {
            try
            {
                if (DicObj != null && DicObj.Count > 0)
                {
                    foreach (string szKey in DicObj.Keys)
                    {
                        // For an array property, columns come from the keys of its element
                        // objects, and the property name itself gets no column. Any other
                        // property, including null values and nested objects, becomes one column
                        // named after its key.
                        if (DicObj[szKey] != null && DicObj[szKey].GetType().IsArray) //此表示子Json数据类型
                        {
                            object[] rows = (object[])DicObj[szKey];
                            foreach (object item in rows)
                            {
                                Dictionary<string, Object> lineRow = (Dictionary<string, Object>)item;
                                foreach (string key in lineRow.Keys)
                                {
                                    // The Contains check keeps one column per key, so keys
                                    // repeated across elements or properties share that column.
                                    if (!dtJson.Columns.Contains(key))  //如果表中没有该字段则添加
                                    {
                                        // Every column is typed String, whatever the JSON value
                                        // type.
                                        DataColumn dcCol = new DataColumn(key, Type.GetType("System.String"));
                                        dtJson.Columns.Add(dcCol);
                                    }
                                }
                                lineRow = null;
                            }
                            rows = null;
                        }
                        else
                        {
                            if (!dtJson.Columns.Contains(szKey))  //如果表中没有该字段则添加
                            {
                                DataColumn dcCol = new DataColumn(szKey, Type.GetType("System.String"));
                                dtJson.Columns.Add(dcCol);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static bool CheckIfValidJSONFormat(string input)
        {
            bool bRet = false;
            try
            {
                // Returns true only when parsing succeeds and gives a non-null result, so the text
                // "null" counts as invalid; any exception gives false.
                Object obj = new JavaScriptSerializer().DeserializeObject(input);

                if (obj != null)
                {
                    bRet = true;
                }
            }
            catch (Exception)
            {
            }
            return bRet;
        }
    }
}

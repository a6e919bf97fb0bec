using System;
using System.Data;
using System.Web.Script.Serialization;
using JF = JsonFunctions.JsonFunctions;

namespace Example
{
    // Reads JSON text from standard input, turns it into a table and prints what each ToJson gives.
    public static class Program
    {
        public static void Main()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DataTable table = JF.JsonToDataTable(Console.In.ReadToEnd());
            Console.WriteLine(serializer.Serialize(JF.ToJson(table)));

            DataSet data = new DataSet();
            data.Tables.Add(table);
            Console.WriteLine(serializer.Serialize(JF.ToJson(data)));
            Console.WriteLine(serializer.Serialize(JF.ToJson(table.Select())));
        }
    }
}

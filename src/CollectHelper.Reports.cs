/*
 * Runs a SQL query on a local PostgreSQL server and stores the result in the ueb-reports
 * Elasticsearch index through the shared _elk client. The read loop parses each row's first column
 * as JSON into an ExpandoObject. For the query named ui_password, each row becomes its own
 * document whose content is "True" or "False". For any other query, all rows go into one document.
 * Documents carry asset_tag, _date and the query name, and failed index calls go to DebugConsole.
 */
using Nest;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
      
        public static void IndexReportSqlAsJson(string query_name,string db,string sql,bool select_json = true)
        {
            Console.WriteLine("[*][ "+DateTime.Now+" ] Indexing psql query ("+ query_name + ") as json report...");
            string host = "localhost";
            string user = "postgres";
            string pass = "";
            string query = sql;
            // Wrapping in row_to_json returns each row as one JSON text in column 0, which the
            // read loop needs; with select_json false, the caller's SQL must itself return JSON in
            // its first column.
            if (select_json) query = "select row_to_json(t) from(" + sql + ") t";

            using (NpgsqlConnection conn = new NpgsqlConnection(string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4}", host,"5432",user,pass,db)))
            {
                conn.Open();

                NpgsqlCommand cmd = new NpgsqlCommand(query, conn);
                // Only ExecuteReader is timed, so reading and parsing the rows is not included in
                // execution_time.
                Stopwatch stopWatch = Stopwatch.StartNew();
                NpgsqlDataReader reader = cmd.ExecuteReader();
                stopWatch.Stop();
                var SQLdata = new List<ExpandoObject>();
              
                while (reader.Read())
                {
                    string text = reader[0].ToString();
                    dynamic sqldbdata = JsonConvert.DeserializeObject<ExpandoObject>(text);
                    SQLdata.Add(sqldbdata);
                }

                if(query_name == "ui_password")
                {
                    Console.WriteLine("UI PASSWORD===============");
                    int counter = 0;
                    foreach(ExpandoObject item in SQLdata)
                    {
                        Console.WriteLine(SQLdata.Count);
                        dynamic rowobj = new ExpandoObject();
                        // The match is exact string equality on the re-serialized row, so column
                        // order or any extra column gives "False".
                        string row_json = JsonConvert.SerializeObject(item);
                       
                        string password_value = "{\"password\":\"PASSWORD_HASH_PLACEHOLDER\"}";
                        if (row_json == password_value)
                        {
                            rowobj.content = "True";
                        }
                        else
                        {
                            rowobj.content = "False";
                        }

                        rowobj.asset_tag = asset_tag;
                        rowobj.type = query_name;
                        rowobj.timestamp = _date;
                        // Here execution_time holds the row's position: 0 for the first row, 1 for
                        // the second.
                        rowobj.execution_time = counter;
                        counter++;

                        // counter is already incremented when Id is built, so ids run
                        // asset_tag_1ui_password, asset_tag_2ui_password, and a rerun overwrites
                        // them.
                        var indexResponse = _elk.Index((object)rowobj, i => i
                         .Index("ueb-reports")
                         .Id(asset_tag+"_"+ counter+query_name)
                    );

                        if (!indexResponse.IsValid)
                        {
                            DebugConsole(indexResponse, rowobj, MethodBase.GetCurrentMethod().Name);
                        }
                    }

                    reader.Close();
                    conn.Close();
                    // Returning here skips the single combined document built below.
                    return;
                   
                }



                // With no rows nothing is indexed, so any earlier document for this id stays.
                if (SQLdata.Count > 0)
                {
                    dynamic contentobj = new ExpandoObject();
                    // content is the rows as one JSON array string, for example "[{...},{...}]"
                    // for two rows.
                    contentobj.content = JsonConvert.SerializeObject(SQLdata);
                    contentobj.asset_tag = asset_tag;
                    contentobj.type = query_name;
                    contentobj.timestamp = _date;
                    contentobj.execution_time = stopWatch.ElapsedMilliseconds;

                    // The id depends only on asset and query name, so each run replaces the
                    // previous report.
                    var indexResponse = _elk.Index((object)contentobj, i => i
                         .Index("ueb-reports")
                         .Id(asset_tag + "_"+ query_name)
                    );

                    if (!indexResponse.IsValid)
                    {
                        DebugConsole(indexResponse, contentobj, MethodBase.GetCurrentMethod().Name);
                    }
                    
                }
                reader.Close();
                conn.Close();
            }
        }

    }
}

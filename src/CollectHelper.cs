/*
 * Collects data for one appliance and holds the state it shares as static fields: its identity, an
 * HTTP client, an Elasticsearch client and one collection time. UebLogin reads the identity from a
 * local HTTP API, and ElkLogin builds the Elasticsearch client from ELK_URL. QuerySql turns each
 * row of a local PostgreSQL query into a dynamic document stamped with asset_tag, so UebLogin
 * should run first; before that the stamp is null. Other helpers find and read a failed backup's
 * log file and print failed Elasticsearch responses.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nest;
using Elasticsearch.Net;
using Npgsql;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        #region General
        /// <summary>
        /// Set by UebLogin and copied into every document that QuerySql builds.
        /// </summary>
        private static string asset_tag;
        private static string name;
        private static string version;
        private static string support_tunnel;

        /// <summary>
        /// Built by UebLogin against the local API with a five-minute timeout.
        /// </summary>
        private static HttpClient _httpClient;
        private static ElasticClient _elk;
        // The collection time, taken once when the program starts.
        private static DateTime _date = DateTime.Now;

        /// <summary>
        /// Every call returns the same stored value, so all documents from one run share one
        /// timestamp.
        /// </summary>
        public static DateTime Init()
        {
            return _date;
        }

        public static string GetVersion()
        {
            return "2019.07.30.1200";
        }

        /// <summary>
        /// Prints the response's DebugInformation and, when a document is given, that document as
        /// JSON to show what failed.
        /// </summary>
        private static void DebugConsole(IResponse response, object doc, string method)
        {
            Console.WriteLine($"[*][ {DateTime.Now.ToString()} ] {method} failed: {response.DebugInformation}");
            if (doc != null)
            {
                Console.WriteLine(JsonConvert.SerializeObject(doc));
            }
        }

        private static void DebugConsole(IResponse response, string method)
        {
            DebugConsole(response, null, method);
        }

        /// <summary>
        /// Runs a query on a local PostgreSQL database. With select_json each row becomes a document
        /// holding the row under query_name; without it each row is one JSON object, which is the
        /// document.
        /// </summary>
        private static List<ExpandoObject> QuerySql(string query_name, string db, string sql, bool select_json)
        {
            // The caller's SQL becomes a subquery, so each row comes back as one JSON column. For
            // example, "select a, b from x" becomes "select row_to_json(t) from(select a, b from
            // x) t". Without select_json, the SQL must already return the JSON text in its first
            // column.
            string query = select_json ? "select row_to_json(t) from(" + sql + ") t" : sql;
            // Timestamp texts stay strings, as IndexDatabaseMaintenance parses them itself.
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            var rows = new List<ExpandoObject>();
            // The using blocks dispose the connection, command and reader even when a read throws.
            using (NpgsqlConnection conn = new NpgsqlConnection(string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4}", "localhost", "5432", "postgres", "", db)))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first column is read. Its text is parsed into a dynamic object
                        // whose members are the JSON keys.
                        dynamic row = JsonConvert.DeserializeObject<ExpandoObject>(reader[0].ToString(), settings);
                        if (select_json)
                        {
                            dynamic doc = new ExpandoObject();
                            doc.asset_tag = asset_tag;
                            doc.type = query_name;
                            doc.timestamp = _date;
                            ((IDictionary<string, object>)doc)[query_name] = row;
                            row = doc;
                        }
                        else
                        {
                            // Here the row itself is the document and gets only asset_tag, with no
                            // type or timestamp.
                            row.asset_tag = asset_tag;
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static string ReadLogFile(string log_file)
        {
            return File.ReadAllText(log_file);
        }

        /// <summary>
        /// The server log of a failed backup: the first word of its output that names an existing
        /// file, read with ReadLogFile; null when the output names none.
        /// </summary>
        private static string GetBpBackupLog(string output)
        {
            // A null separator array splits on whitespace. The first word naming an existing file
            // wins, and null or empty output gives null.
            string log_file = (output ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(File.Exists);
            return log_file == null ? null : ReadLogFile(log_file);
        }
        #endregion

        #region Login
        public static void UebLogin()
        {
            _httpClient = new HttpClient
            {
                Timeout = new TimeSpan(0, 0, 5, 0),
                BaseAddress = new Uri("http://localhost")
            };
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Console.Write($"[*][ {DateTime.Now.ToString()} ] Gettting asset number... ");

            // Blocks on .Result, so login runs synchronously.
            var response = _httpClient.GetAsync("/api/systems/details").Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic content = response.Content.ReadAsAsync<System.Dynamic.ExpandoObject>().Result;
                try
                {
                    // A missing member throws, and the rethrown exception carries the whole
                    // response body as its inner exception.
                    asset_tag = content.appliance.asset_tag;
                    name = content.appliance.name;
                    version = content.appliance.version;
                }
                catch (Exception ex)
                {
                    var error = $"invalid_asset_tag -> {ex.Message}";
                    throw new Exception(error, new Exception(JObject.FromObject(content).ToString()));
                }
            }
            // A failed status skips the parsing above, so this check throws unless an earlier call
            // already set asset_tag.
            if (string.IsNullOrEmpty(asset_tag))
            {
                throw new Exception("ueblogin_invalid_api_response", new Exception(JObject.FromObject(response).ToString()));
            }
            Console.WriteLine(asset_tag);
        }

        public static void ElkLogin()
        {
            // Uses ELK_URL when set, otherwise a local node on port 9200.
            var node = new Uri(Environment.GetEnvironmentVariable("ELK_URL") ?? "http://localhost:9200");
            Console.WriteLine($"[*][ {DateTime.Now.ToString()} ] Connecting ELK {node}");
            _elk = new ElasticClient(new ConnectionSettings(node));
        }
        #endregion
    }
}

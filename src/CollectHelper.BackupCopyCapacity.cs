/*
 * Reads replication capacity rows from a report endpoint through the shared HTTP client and
 * indexes one metrics document per row into Elasticsearch. Each row is enriched with a source
 * asset tag looked up in a Postgres table by system name. Shared fields asset_tag, name and _date
 * must be set before the call.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using Nest;
using Newtonsoft.Json;
using Npgsql;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexMetricBackupCopyCapacity()
        {
            string url = "/api/reports/replication/capacity/?sid=1";
            Console.WriteLine($"[*][ {DateTime.Now.ToString()} ] Indexing backup copy capacity {url} on ELK...");
            // Blocks on the async call; a non-success status skips indexing silently.
            HttpResponseMessage response = _httpClient.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (Extensions.HasAttr(data, "data") && data.data.Count > 0)
                {
                    foreach (var row in data.data)
                    {
                        dynamic doc = new ExpandoObject();
                        doc.type = "backupcopy_capacity";
                        doc.asset_tag = asset_tag;
                        doc.name = name;
                        doc.timestamp = _date;
                        doc.backupcopy_capacity = new ExpandoObject();
                        // Divides size by 1024, so 2048 becomes 2.
                        doc.backupcopy_capacity.used_gb = row.size / 1024;
                        doc.backupcopy_capacity.source_system = row.system_name;
                        // Single quotes in the system name are doubled so the name stays inside
                        // the SQL literal.
                        string source_asset_tag = $"SELECT asset_tag FROM bp.target_replication_config WHERE hostname='{Convert.ToString((object)row.system_name).Replace("'", "''")}'";
                        // No matching hostname leaves source_asset_tag absent from the document.
                        dynamic qry = QuerySql("source_asset_tag", "bpdb", source_asset_tag, true).FirstOrDefault();
                        if (qry != null)
                        {
                            doc.backupcopy_capacity.source_asset_tag = qry.source_asset_tag.asset_tag;
                        }
                        // The month picks the index, and the minute-stamped id makes a rerun with
                        // the same _date overwrite the document instead of duplicating it.
                        IndexResponse indexResponse = _elk.Index((object)doc,
                            i => i.Index("ueb-metrics-" + _date.ToString("yyyy.MM")).Id(asset_tag + "_backupcopy_capacity_" + row.system_name + "_" + _date.ToString("yyyy.MM.dd_HH.mm"))
                        );
                        if (!indexResponse.IsValid)
                        {
                            DebugConsole(indexResponse, doc, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        }
                    }
                }
            }
        }
    }
}

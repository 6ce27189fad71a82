/*
 * Runs named PostgreSQL queries through QuerySql and bulk-indexes each returned row into
 * Elasticsearch as its own document. Both methods build document ids from row fields, so
 * re-collecting the same rows overwrites earlier documents. They rely on class-level state: the
 * _elk client, the _date used for index naming, and the version string. Bulk failures are only
 * passed to DebugConsole.
 */
using elkcollect.Service;
using Nest;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static void IndexMetricSqlAsDoc(string query_name, string db, string sql, bool select_json = true)
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing psql query (" + query_name + ") as document...");
            List<ExpandoObject> data = QuerySql(query_name, db, sql, select_json);
            // Nothing is sent when the query returns no rows.
            if (data.Count > 0)
            {
                BulkDescriptor bulk_des = new BulkDescriptor();
                // The month suffix comes from _date, not the current clock.
                string index = "ueb-metrics-" + _date.ToString("yyyy.MM");
                foreach (dynamic _item in data)
                {
                    // The same backup run maps to one document id, e.g. "A1_42_1700000000", so
                    // re-running the collection replaces it rather than duplicating it.
                    string id = _item.asset_tag + "_" + _item.replication.backup_no + "_" + _item.replication.done_epoch;
                    // Copying into an object local lets the lambda call Document statically rather
                    // than through dynamic binding.
                    object doc = _item;
                    bulk_des.Index<object>(i => i
                        .Document(doc)
                        .Index(index)
                        .Id(id));
                }

                var bulk_res = _elk.Bulk(bulk_des);
                if (!bulk_res.IsValid) DebugConsole(bulk_res, MethodBase.GetCurrentMethod().Name);
            }
        }

        internal static void IndexDatabaseMaintenance()
        {
            // Returns without indexing anything when version starts with "9.1".
            if (version.StartsWith("9.1")) return;
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing database maintenance as document...");
            List<ExpandoObject> data = QuerySql("db_maintenance_status", "bpdb", CollectHelperQueries.db_maintenance_status_kibana, false);
            // DateTime.Parse throws on an unparsable timestamp. The query is lazy, so Count() and
            // the foreach each re-run the filter against the current time.
            IEnumerable<dynamic> recent = data.Cast<dynamic>().Where(x => DateTime.Parse(x.timestamp) > DateTime.Now.AddDays(-7));
            if (recent.Count() > 0)
            {
                BulkDescriptor bulk_des = new BulkDescriptor();
                string index = "ueb-db-maintenance";
                foreach (dynamic _item in recent)
                {
                    // Asset tag plus timestamp makes re-indexed rows overwrite their earlier
                    // documents.
                    string id = _item.asset_tag + "_" + _item.timestamp;
                    _item.version = version;
                    object doc = _item;
                    bulk_des.Index<object>(i => i
                        .Document(doc)
                        .Index(index)
                        .Id(id));
                }

                var bulk_res = _elk.Bulk(bulk_des);
                if (!bulk_res.IsValid) DebugConsole(bulk_res, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}

/*
 * Pulls job history from the HTTP API starting at _date and adds to each job the asset tag,
 * fallback values, an epoch-based timestamp and, for failed jobs, backup output. Each job is then
 * indexed into a monthly Elasticsearch index. Error and Failure jobs that have a server log are
 * indexed a second time, with the log, into a monthly logs index. The code uses shared static
 * state: version, _date, _httpClient, _elk and asset_tag.
 */
using System;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json;
using Npgsql;
using System.Dynamic;
using System.Reflection;
using Nest;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static void IndexBackups()
        {
            var bSkip = false;
            // When version does not start with "9.", only jobs of type "replication" are indexed.
            if (!version.StartsWith ("9.")) {
                Console.WriteLine ("[*][ " + DateTime.Now.ToString () + " ] Skip backup jobs and index replication only...");
                bSkip = true;
            }
            Console.WriteLine ("[*][ " + DateTime.Now.ToString () + " ] Indexing jobs history on ELK...");
            var startDate = _date.ToString ("MM/dd/yy");
            var jobsResponse = _httpClient.GetAsync ("api/jobs/history/?sid=1&showFlat=true&start_date="+startDate).Result;
            if (jobsResponse.IsSuccessStatusCode) {
                dynamic history = jobsResponse.Content.ReadAsAsync<ExpandoObject> ().Result;
                if(Extensions.HasAttr(history, "data"))
                foreach (var j in history.data) {
                        if (bSkip && j.type != "replication") continue;
                        j.asset_tag = asset_tag;
                        long bid = -1;
                        // Captured before the catch below can overwrite j.id with -1, so the
                        // document id keeps the job's own id.
                        dynamic jobId = j.id;
                        try {
                            // Reading a missing member of the dynamic object throws, so bid stays
                            // -1 and the backup lookup below is skipped.
                            bid = j.backup_id;
                        } catch {
                            j.id = -1;
                            j.backup_id = -1;
                        }
                        try {
                            // The assignment only checks that asset_name exists, so the document
                            // id never lacks a name.
                            string assetName = j.asset_name;
                        } catch {
                            j.asset_name = "unknown";
                        }
                        try {
                            DateTime d = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            // sort_start_time is read as Unix seconds, so 60 becomes 00:01:00 UTC
                            // on 1970-01-01. If it is missing, no timestamp is set.
                            j.timestamp = d.AddSeconds (j.sort_start_time);
                        } catch {
                        }
                        string serverLog = null;
                        // Warning jobs get only the output. Error and Failure jobs also get a
                        // server log and a guid.
                        if (bid > -1 && (j.status == "Error" || j.status == "Failure" || j.status == "Warning")) {
                            var backupResponse = _httpClient.GetAsync ("api/backups/?sid=1&bid="+bid).Result;
                            if (backupResponse.IsSuccessStatusCode) {
                                dynamic backups = backupResponse.Content.ReadAsAsync<ExpandoObject> ().Result;
                                if(Extensions.HasAttr(backups, "BackupStatus")) {
                                // Only the first BackupStatus entry is used.
                                j.output = backups.BackupStatus[0].output;
                                if(j.status == "Error" || j.status == "Failure") {
                                    serverLog = GetBpBackupLog(j.output);
                                    j.guid = Guid.NewGuid().ToString ();
                                }
                                }
                            }
                        }
                     
                        // The month comes from _date, not from the job, so every job in a run goes
                        // to the same index.
                        string index = "ueb-backups-" + _date.ToString ("yyyy.MM");
                        // Indexing the same job again overwrites its document instead of adding a
                        // copy.
                        String id = asset_tag + "_" + j.asset_name + "_" + j.sort_start_time + "_" + jobId;
                        var indexResponse = _elk.Index((object)j, i => i.Index(index).Id(id));
                        if (!indexResponse.IsValid)
                            DebugConsole (indexResponse, j, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        if (indexResponse.IsValid && !String.IsNullOrEmpty(serverLog)) {
                            // Added after the first write, so only the logs index holds
                            // bpserver_log, under the same id.
                            j.bpserver_log = serverLog;
                            indexResponse = _elk.Index((object)j, i => i
                                                   .Index("ueb-backup_logs-" + _date.ToString("yyyy.MM"))
                                                   .Id(id));
                            if (!indexResponse.IsValid)
                                DebugConsole (indexResponse, j, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        }
                    }
            }
        }
    }
}

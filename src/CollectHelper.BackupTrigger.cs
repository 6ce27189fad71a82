/*
 * Looks up one job's status by id from an HTTP API, adds the asset tag, a trigger flag, a
 * timestamp and fallback values to the first returned job, and indexes it into a monthly
 * Elasticsearch index. For Error, Failure or Warning jobs with a usable backup id, it also fetches
 * that backup's output from a second endpoint. For Error or Failure jobs whose log file exists, it
 * reads the log and, after the main document indexes successfully, writes a copy with the log text
 * to a separate monthly log index under the same id.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexBackupTrigger(string sys_id, string backup_id, string type, string start_time, string instance_id, string log_file)
        {
            string url = $"api/jobs/status-from-ID/?job_type={type}&id={backup_id}&sid={sys_id}&job_start_time={start_time}&instance_id={instance_id}";
            // Blocks on the async call; a non-success status ends the method with nothing indexed.
            var response = _httpClient.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic jobs = response.Content.ReadAsAsync<ExpandoObject>().Result;
                Console.WriteLine(url);
                Console.WriteLine(JObject.FromObject(jobs).ToString());

                // A missing "jobs" member and an empty list both print the same error and return
                // before indexing.
                if (!Extensions.HasAttr(jobs, "jobs"))
                {
                    Console.WriteLine("ERRROR: No jobs info found!");
                    return;
                }

                if (jobs.jobs.Count == 0)
                {
                    Console.WriteLine("ERRROR: No jobs info found!");
                    return;
                }

                // Only the first job is used, and any further entries are ignored.
                var job = jobs.jobs[0];
                job.asset_tag = asset_tag;
                job.trigger = true;

                long backup_db_id = -1;
                // Captured before the catch below can set job.id to -1, so the document id keeps
                // the returned value.
                var job_id = job.id;
                // A missing or non-numeric backup_id makes this conversion throw; both ids then
                // become -1, and backup_db_id stays -1 so the failure lookup below is skipped.
                try { backup_db_id = job.backup_id; }
                catch { job.id = -1; job.backup_id = -1; }
                // Reading a missing member of the expando throws, and the catch then supplies
                // "unknown" as the name used in the document id.
                try { string asset_name = job.asset_name; }
                catch { job.asset_name = "unknown"; }
                job.timestamp = DateTime.Now;
                // If mode is missing or not a string, the type is left as returned.
                try { if (job.mode.ToLower() == "restore") { job.type = "Restore"; } }
                catch { }
                // A non-integer start_time leaves sort_start_time unset.
                try { job.sort_start_time = Int32.Parse(start_time); }
                catch { }

                string db_log = null;


                if (backup_db_id > -1 && (job.status == "Error" || job.status == "Failure" || job.status == "Warning"))
                {
                    dynamic db_backup;
                    response = _httpClient.GetAsync($"api/backups/?sid=1&bid={backup_db_id}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        db_backup = response.Content.ReadAsAsync<ExpandoObject>().Result;

                        if (Extensions.HasAttr(db_backup, "BackupStatus"))
                        {
                            job.output = db_backup.BackupStatus[0].output;
                            // Warning jobs get the backup output but no log.
                            if ((job.status == "Error" || job.status == "Failure") && File.Exists(log_file))
                            {
                                db_log = ReadLogFile(log_file);
                                job.guid = Guid.NewGuid().ToString();
                            }
                        }
                    }
                }

                string index = "ueb-backups-" + _date.ToString("yyyy.MM");
                // For example, asset_tag "A1", asset_name "srv", start_time "1700" and job id 5
                // give "A1_srv_1700_5".
                string id = $"{asset_tag}_{job.asset_name}_{start_time}_{job_id}";
                var res = _elk.Index((object)job, i => i.Index(index).Id(id));

                if (!res.IsValid)
                {
                    DebugConsole(res, job, MethodBase.GetCurrentMethod().Name);
                }
                // A null or empty log skips this second write even when guid was set.
                if (res.IsValid && !string.IsNullOrEmpty(db_log))
                {
                    job.bpserver_log = db_log;
                    res = _elk.Index((object)job, i => i.Index("ueb-backup_logs-" + _date.ToString("yyyy.MM")).Id(id));

                    if (!res.IsValid)
                    {
                        DebugConsole(res, job, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }
    }
}

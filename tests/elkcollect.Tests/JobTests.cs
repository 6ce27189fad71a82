using System;
using System.IO;
using System.Linq;
using elkcollect.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace elkcollect.Tests
{
    /// <summary>
    /// Runs each job through Program.Main against the stand-ins and PostgreSQL that stubs/start
    /// brings up, and reads what was indexed from stubs/data.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Formatted as yyyy.MM, so a December 2026 collection gives the index ueb-backups-2026.12.
        /// </summary>
        private static readonly string Month = CollectHelper.Init().ToString("yyyy.MM");
        private static readonly string Backups = "ueb-backups-" + Month;
        private static readonly string BackupLogs = "ueb-backup_logs-" + Month;
        private static readonly string Metrics = "ueb-metrics-" + Month;
        private const string ErrorJob = "UEB0001_dbserver_1797120000_102";

        /// <summary>
        /// Climbs from the test binary folder to the first folder holding stubs/ueb.json, because
        /// these helpers use paths relative to it. If no ancestor has the file, dir becomes null
        /// and the loop throws NullReferenceException.
        /// </summary>
        static JobTests()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ueb.json")))
            {
                dir = dir.Parent;
            }
            Directory.SetCurrentDirectory(dir.FullName);
        }

        /// <summary>
        /// Whole folders go, so ids left by earlier runs or tests can't satisfy an assertion;
        /// folders that don't exist are skipped.
        /// </summary>
        private static void Clear(params string[] indices)
        {
            foreach (var index in indices.Where(i => Directory.Exists("stubs/data/" + i)))
            {
                Directory.Delete("stubs/data/" + index, true);
            }
        }

        /// <summary>
        /// Ids are file names without .json, sorted so whole arrays can be compared; an index never
        /// written gives an empty array.
        /// </summary>
        private static string[] Ids(string index)
        {
            return Directory.Exists("stubs/data/" + index)
                ? Directory.GetFiles("stubs/data/" + index).Select(Path.GetFileNameWithoutExtension).OrderBy(x => x).ToArray()
                : new string[0];
        }

        /// <summary>
        /// Throws if the file is absent, so a missing id fails the test.
        /// </summary>
        private static JObject Doc(string index, string id)
        {
            return JObject.Parse(File.ReadAllText($"stubs/data/{index}/{id}.json"));
        }

        [Fact]
        public void Collection()
        {
            Clear(Backups, BackupLogs, Metrics, "ueb-db-maintenance", "ueb-migration-ping");
            Program.Main(new string[0]);

            // All four jobs are indexed, but only the failed one gets a log document.
            Assert.Equal(new[] { ErrorJob, "UEB0001_fileserver_1797116400_101", "UEB0001_fileserver_1797127200_104", "UEB0001_mailserver_1797123600_103" }, Ids(Backups));
            Assert.Equal(new[] { ErrorJob }, Ids(BackupLogs));
            Assert.Contains("backup 502 of dbserver failed", (string)Doc(BackupLogs, ErrorJob)["bpserver_log"]);

            var capacity = Ids(Metrics).Select(id => Doc(Metrics, id)["backupcopy_capacity"]).ToArray();
            Assert.Equal(2, capacity.Length);
            Assert.Equal("UEB0002", (string)capacity.Single(c => (string)c["source_system"] == "dr-target")["source_asset_tag"]);
            // offsite-vault is not in bp.target_replication_config.
            Assert.Null(capacity.Single(c => (string)c["source_system"] == "offsite-vault")["source_asset_tag"]);

            var maintenance = Ids("ueb-db-maintenance").Select(id => Doc("ueb-db-maintenance", id)).ToArray();
            // The query builds only timestamp and table_name, so version is a field the job adds
            // to each row.
            Assert.Contains(maintenance, d => (string)d["table_name"] == "bp.target_replication_config" && (string)d["version"] == "9.2.0");
            // The migration ping document's id is the asset tag alone.
            Assert.False((bool)Doc("ueb-migration-ping", "UEB0001")["ping"]);
        }

        [Fact]
        public void BackupTrigger()
        {
            Clear(Backups, BackupLogs);
            // 502 and 1797120000 pick the failed dbserver job; the log path must show up in the
            // output field.
            Program.Main(new[] { "backup", "1", "502", "Full", "1797120000", "7", "stubs/bpserver.log" });

            var job = Doc(Backups, ErrorJob);
            Assert.True((bool)job["trigger"]);
            Assert.Contains("stubs/bpserver.log", (string)job["output"]);
            Assert.Contains("backup 502 of dbserver failed", (string)Doc(BackupLogs, ErrorJob)["bpserver_log"]);
        }

        [Fact]
        public void BackupTriggerBranches()
        {
            Clear(Backups, BackupLogs);
            // Backup 999 matches no job, so nothing is indexed.
            Program.Main(new[] { "backup", "1", "999", "Full", "1797120000", "7", "stubs/bpserver.log" });
            Assert.Empty(Ids(Backups));

            // A job with warnings gets no guid field and no log document.
            Program.Main(new[] { "backup", "1", "503", "Incremental", "1797123600", "7", "stubs/bpserver.log" });
            var warning = Doc(Backups, "UEB0001_mailserver_1797123600_103");
            Assert.Contains("warnings", (string)warning["output"]);
            Assert.Null(warning["guid"]);
            Assert.Empty(Ids(BackupLogs));

            // Without Clear, the log index is still empty from above. An unreadable log file still
            // indexes the job with an output but adds no log document.
            Program.Main(new[] { "backup", "1", "502", "Full", "1797120000", "7", "stubs/missing.log" });
            Assert.NotNull(Doc(Backups, ErrorJob)["output"]);
            Assert.Empty(Ids(BackupLogs));
        }

        [Fact]
        public void AlertTrigger()
        {
            Clear("ueb-alerts-" + Month);
            Program.Main(new[] { "alert", "{\"id\":77,\"created\":\"2026-12-13T10:00:00\",\"updated\":\"2026-12-13T10:05:00\",\"message\":\"Disk almost full\",\"resolved\":false,\"severity\":\"warning\",\"source_name\":\"dbserver\"}" });

            // Alert ids join the asset tag and the alert id: 77 gives UEB0001_77.
            var alert = Doc("ueb-alerts-" + Month, "UEB0001_77");
            Assert.Equal("Disk almost full", (string)alert["message"]);
            Assert.True((bool)alert["trigger"]);
        }

        [Fact]
        public void Report()
        {
            Clear("ueb-reports");
            Program.Main(new[] { "report", "replication_config", "bpdb", "select hostname, asset_tag from bp.target_replication_config" });
            Assert.Contains("dr-target", (string)Doc("ueb-reports", "UEB0001_replication_config")["content"]);

            // Console output is captured so the test can check that the selected hash is never
            // printed.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            Program.Main(new[] { "report", "ui_password", "bpdb", "select 'PASSWORD_HASH_PLACEHOLDER' as password union all select 'other'" });
            Console.SetOut(console);
            Assert.DoesNotContain("PASSWORD_HASH_PLACEHOLDER", output.ToString());
            // Each ui_password row becomes its own document, numbered from 1 ahead of the name,
            // and its content is True or False rather than the selected text.
            Assert.Equal("True", (string)Doc("ueb-reports", "UEB0001_1ui_password")["content"]);
            Assert.Equal("False", (string)Doc("ueb-reports", "UEB0001_2ui_password")["content"]);
        }

        [Fact]
        public void Metric()
        {
            Clear(Metrics);
            Program.Main(new[] { "metric", "replication", "bpdb", "select 42 as backup_no, 1797120000 as done_epoch" });

            // backup_no 42 and done_epoch 1797120000 give the id UEB0001_42_1797120000, and the
            // row sits under a member named by the metric type.
            var metric = Doc(Metrics, "UEB0001_42_1797120000");
            Assert.Equal("replication", (string)metric["type"]);
            Assert.Equal(42, (int)metric["replication"]["backup_no"]);
        }

        [Fact]
        public void QueriesWithNoRowsIndexNothing()
        {
            Clear("ueb-reports", Metrics);
            Program.Main(new[] { "report", "replication_config", "bpdb", "select hostname from bp.target_replication_config where false" });
            Program.Main(new[] { "metric", "replication", "bpdb", "select 42 as backup_no where false" });
            // With no rows, not even the index folder is created.
            Assert.Empty(Ids("ueb-reports"));
            Assert.Empty(Ids(Metrics));
        }
    }
}

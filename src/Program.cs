/*
 * Prints the program version and the collection time from CollectHelper.Init, then logs in through
 * UebLogin and ElkLogin before any command is looked at, so even an unknown command logs in. With
 * no arguments it runs the scheduled collections; otherwise the first argument picks one triggered
 * job.
 */
using System;
using System.Dynamic;
using elkcollect.Helper;
using Newtonsoft.Json;

namespace elkcollect
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine($"[*][ {DateTime.Now} ] elkcollect {CollectHelper.GetVersion()}");
            Console.WriteLine($"[*][ {DateTime.Now} ] Collection time {CollectHelper.Init()}");
            CollectHelper.UebLogin();
            CollectHelper.ElkLogin();
            // No arguments runs all four collections in order. Other commands read their arguments
            // by position with no count check, so too few throw IndexOutOfRangeException.
            switch (args.Length > 0 ? args[0] : null)
            {
                case null:
                    CollectHelper.IndexBackups();
                    CollectHelper.IndexMetricBackupCopyCapacity();
                    CollectHelper.IndexDatabaseMaintenance();
                    CollectHelper.IndexElkMigrationPing();
                    break;
                case "backup":
                    CollectHelper.IndexBackupTrigger(args[1], args[2], args[3], args[4], args[5], args[6]);
                    break;
                case "alert":
                    // args[1] must be one JSON object, which Newtonsoft turns into an
                    // ExpandoObject.
                    CollectHelper.IndexAlertTrigger(JsonConvert.DeserializeObject<ExpandoObject>(args[1]));
                    break;
                case "report":
                    CollectHelper.IndexReportSqlAsJson(args[1], args[2], args[3]);
                    break;
                case "metric":
                    CollectHelper.IndexMetricSqlAsDoc(args[1], args[2], args[3]);
                    break;
                default:
                    Console.WriteLine($"[*][ {DateTime.Now} ] Unknown command {args[0]}");
                    break;
            }
        }
    }
}

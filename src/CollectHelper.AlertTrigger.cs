/*
 * Copies selected fields of an alert record into a new dynamic document, tags it with the shared
 * asset_tag, and writes it to a monthly Elasticsearch index, sending failed writes to
 * DebugConsole.
 */
using System;
using System.Linq;
using Nest;
using System.Dynamic;
using System.Net.Http.Formatting;
using Npgsql;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexAlertTrigger(dynamic tmp_json)
        {
            dynamic finalJson = new ExpandoObject();
            finalJson.created = tmp_json.created;
            finalJson.updated = tmp_json.updated;
            finalJson.timestamp = DateTime.Now;
            finalJson.asset_tag = asset_tag;
            finalJson.trigger = true;
            finalJson.id = tmp_json.id;
            finalJson.message = tmp_json.message;
            finalJson.resolved = tmp_json.resolved;
            finalJson.severity = tmp_json.severity;
            finalJson.source_name = tmp_json.source_name;
            // Prefixing asset_tag keeps ids from different assets apart, so indexing the same
            // alert again replaces its document instead of adding a duplicate.
            string id = asset_tag + "_" + finalJson.id;
            // The month comes from _date, not from the DateTime.Now timestamp.
            var index = "ueb-alerts-" + _date.ToString("yyyy.MM");
            var indexres = _elk.Index<object>((object)finalJson, i => i.Index(index).Id(id));
            if (!indexres.IsValid)
            {
                DebugConsole(indexres, finalJson, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}

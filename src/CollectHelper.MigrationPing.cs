/*
 * Pings a second Elasticsearch cluster and records whether it answered, as a document indexed
 * through the shared `_elk` client using the partial class's `asset_tag` and `_date`.
 */
using System;
using System.Linq;
using Elasticsearch.Net;
using System.Net;
using Npgsql;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Dynamic;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexElkMigrationPing()
        {
            // This callback is process-wide, so every later connection going through
            // ServicePointManager accepts a server certificate only when there are no SSL policy
            // errors.
            ServicePointManager
    .ServerCertificateValidationCallback =
    (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Connecting ELK migration test ping");
            String user = "ELK_USER";
            String password = "ELK_PASSWORD";
            var node = new Uri("https://elk-migration.example:9243");
            var settings = new Nest.ConnectionSettings(node)        
            .BasicAuthentication(user, password);           
            var client = new Nest.ElasticClient(settings);
            dynamic doc = new ExpandoObject();
            // The ping goes through this new client. Any invalid response, such as an unreachable
            // host, failed authentication or an error status, records ping as false.
            var pingResponse = client.Ping();
            doc.asset_tag = asset_tag;
            doc.timestamp = _date;

            if (!pingResponse.IsValid)
            {
                doc.ping = false;
            }
            else
            {
                doc.ping = true;
            }
            // The document is indexed through `_elk`, not the pinged client. Using `asset_tag` as
            // the Id makes each run replace that asset's previous document.
            var response = _elk.Index<object>((object)doc, i => i
                .Index("ueb-migration-ping")
                .Id(asset_tag)
            );
             
            // A failed index is only reported through DebugConsole and is not thrown.
            if(!response.IsValid)
                DebugConsole(response, doc, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return;


        }

        
            
    }


}

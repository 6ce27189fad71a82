using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nest;
using Elasticsearch.Net;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        #region General
        private static string asset_tag;
        private static string name;
        private static string version;
        private static string support_tunnel;

        private static HttpClient _httpClient;
        private static ElasticClient _elk;

        public static DateTime Init()
        {
            return _date;
        }

        public static string GetVersion()
        {
            return "2019.07.30.1200";
        }
        #endregion

        #region Login
        public static void UebLogin()
        {
            // The five-minute timeout allows a slow appliance API to answer before the call gives
            // up.
            _httpClient = new HttpClient
            {
                Timeout = new TimeSpan(0, 0, 5, 0),
                BaseAddress = new Uri("http://localhost")
            };
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Console.Write($"[*][ {DateTime.Now.ToString()} ] Gettting asset number... ");

            // Blocks on the async call, so login finishes before any collection starts.
            var response = _httpClient.GetAsync("/api/systems/details").Result;
            if (response.IsSuccessStatusCode)
            {
                // Deserializing to ExpandoObject lets the JSON members be read through dynamic
                // binding without a typed model.
                dynamic content = response.Content.ReadAsAsync<System.Dynamic.ExpandoObject>().Result;
                try
                {
                    // A missing appliance member makes the dynamic lookup throw, which is caught
                    // below and rethrown with the raw body attached.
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
            // Also reached on a non-success status, since asset_tag stays unset; the whole
            // response object, not just its body, is then serialized into the inner exception.
            if (string.IsNullOrEmpty(asset_tag))
            {
                throw new Exception("ueblogin_invalid_api_response", new Exception(JObject.FromObject(response).ToString()));
            }
            Console.WriteLine(asset_tag);
        }
        #endregion
    }
}

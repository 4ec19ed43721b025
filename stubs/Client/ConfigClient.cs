// Stand-in for the AgileConfig.Client package, which the registry here does not serve.
// It reads an app's settings once from the config center's HTTP API: no updates pushed, no local cache.
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace AgileConfig.Client
{
    public class ConfigClient
    {
        private readonly string appId;
        private readonly string env;
        private readonly string[] nodes;
        private Dictionary<string, string> data = new Dictionary<string, string>();

        public ConfigClient(string appId, string secret, string serverNodes, string env)
        {
            this.appId = appId;
            this.env = env;
            nodes = serverNodes.Split(',');
        }

        /// <summary>The value of a key such as "Listener:Address", or null when the app has no such key.</summary>
        public string this[string key]
        {
            get { string value; return data.TryGetValue(key, out value) ? value : null; }
        }

        /// <summary>Loads the settings from the first node that answers; false when none does.</summary>
        public async Task<bool> ConnectAsync()
        {
            using (var http = new HttpClient())
            {
                foreach (var node in nodes)
                {
                    try
                    {
                        var json = await http.GetStringAsync(node.Trim().TrimEnd('/') + "/api/config/app/" + appId + "?env=" + env);
                        data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                        return true;
                    }
                    catch (HttpRequestException)
                    {
                    }
                }
            }
            return false;
        }
    }
}

using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Cynero.Api
{
    /// <summary>
    /// Calls the web service over one HttpClient. The setting API_BASE_URL (an environment
    /// variable) points it at another address, such as the stand-in in stubs/.
    /// </summary>
    public class ApiClient
    {
        private const string DEFAULT_BASE_URL = "https://app.timetracker.example/";

        private readonly HttpClient httpClient = new()
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("API_BASE_URL") ?? DEFAULT_BASE_URL)
        };

        /// <summary>Returns the response body; throws when the request fails.</summary>
        public Task<string> GetAsync(string path)
        {
            return httpClient.GetStringAsync(path);
        }

        /// <summary>Sends the body as JSON and returns the response body.</summary>
        public async Task<string> PostAsync(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(path, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}

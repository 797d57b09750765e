using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using room_custom_provider.App_Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace room_custom_provider.Tests
{
    /// <summary>
    /// The service in memory, set up as Global.asax does, and the calendar stand-in on the port that App.config names
    /// </summary>
    public static class Service
    {
        static Service()
        {
            CalendarStub.Program.Start(new Uri(ConfigurationManager.AppSettings["CalendarProviderEndpoint"]).GetLeftPart(UriPartial.Authority) + "/",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailboxes.json"));
        }

        public static HttpClient Client(Action<HttpConfiguration> registerComponents = null)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            (registerComponents ?? UnityConfig.RegisterComponents)(config);
            // Builds the attribute routes before the first request is sent.
            config.EnsureInitialized();
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        public static string Time(double minutesFromNow)
        {
            // UTC with quoted literals and seconds kept, so Time(30) is the current time plus
            // thirty minutes, as in "2030-02-01T10:30:00Z".
            return DateTime.UtcNow.AddMinutes(minutesFromNow).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }

        public static StringContent Json(object body)
        {
            return new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        }

        public static async Task<JToken> Read(HttpResponseMessage response)
        {
            Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
            // DateParseHandling.None keeps times as strings, so they can be compared with the
            // exact strings that were sent.
            return JsonConvert.DeserializeObject<JToken>(await response.Content.ReadAsStringAsync(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public static async Task<JToken> Book(HttpClient client, string room, string title, string start, string end)
        {
            return await Read(await client.PostAsync("rooms/" + room + "/events", Json(new { title, start, end })));
        }
    }
}

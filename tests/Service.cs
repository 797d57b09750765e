using System.Net.Http;
using System.Web.Http;
using room_custom_provider.App_Start;

namespace room_custom_provider.Tests
{
    /// <summary>
    /// The service in memory, set up as Global.asax does
    /// </summary>
    public static class Service
    {
        public static HttpClient Client()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            UnityConfig.RegisterComponents(config);
            config.EnsureInitialized();
            return new HttpClient(new HttpServer(config)) { BaseAddress = new System.Uri("http://localhost/") };
        }
    }
}

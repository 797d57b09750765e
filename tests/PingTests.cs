/*
 * Checks that the ping route answers with success, the greeting "Worked" and the request path in
 * Url, using the default registration.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace room_custom_provider.Tests
{
    public class PingTests
    {
        [Fact]
        public async Task PingAnswers()
        {
            var response = await Service.Client().GetAsync("ping");
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("Worked", (string)body["Greeting"]);
            Assert.Equal("/ping", (string)body["Url"]);
        }
    }
}

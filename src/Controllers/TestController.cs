/*
 * Serves GET test: the room query value goes to the injected IProvider's executeTest, and its
 * string comes back as a UTF-8 text/html page with the default 200 status.
 */
namespace room_custom_provider.Controllers
{
    #region

    using System.Net.Http;
    using System.Text;
    using System.Web.Http;
    using lib;

    #endregion

    public class TestController : ApiController
    {
        private readonly IProvider provider;

        public TestController(IProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet, Route("test")]
        public HttpResponseMessage Test(string room)
        {
            return new HttpResponseMessage { Content = new StringContent(provider.executeTest(room), Encoding.UTF8, "text/html") };
        }
    }
}

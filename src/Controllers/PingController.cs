/*
 * Serves GET ping by returning the injected IProvider's Ping response unchanged, and Web API
 * serializes it as the body.
 */
namespace room_custom_provider.Controllers
{
    #region

    using System.Web.Http;
    using lib;

    #endregion

    public class PingController : ApiController
    {
        private readonly IProvider provider;

        public PingController(IProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet, Route("ping")]
        public Models.Ping.Response Ping()
        {
            return provider.Ping();
        }
    }
}

/*
 * At start, attribute routing is set up on the global Web API configuration first, and then
 * UnityConfig receives that same configuration to register its components.
 */
namespace room_custom_provider
{
    #region

    using System.Web;
    using System.Web.Http;
    using App_Start;

    #endregion

    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            UnityConfig.RegisterComponents(GlobalConfiguration.Configuration);
        }
    }
}

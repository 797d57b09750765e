namespace room_custom_provider.App_Start
{
    #region

    using System.Web.Http;

    #endregion

    /// <summary>
    ///     Class for specifying the HTTP routes
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        ///     method to register the attribute routes of the controllers
        /// </summary>
        /// <param name="config">config for http routes</param>
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}

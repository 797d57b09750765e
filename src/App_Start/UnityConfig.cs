namespace room_custom_provider.App_Start
{
    #region

    using System.Configuration;
    using System.Web.Http;
    using Unity;
    using Unity.Lifetime;
    using Providers;    
    using room_custom_provider.lib;

    #endregion

    /// <summary>
    ///     Class for specifying unity config
    /// </summary>
    public static class UnityConfig
    {
        /// <summary>
        ///     method to register UnityContainer
        /// </summary>
        /// <param name="config">config for http routes</param>
        public static void RegisterComponents(HttpConfiguration config)
        {
            // Only the exact, case-sensitive value "CiscoProxy" in the Provider app setting
            // selects CiscoProxyProvider. Any other value, or a missing setting, falls back to
            // ExchangeProvider. The setting is read only when this method runs.
            var container = new UnityContainer();

            //register all your components with the container here
            if (ConfigurationManager.AppSettings["Provider"] == "CiscoProxy")
                container.RegisterType<IProvider, CiscoProxyProvider>(new HierarchicalLifetimeManager());
            else
                container.RegisterType<IProvider, ExchangeProvider>(new HierarchicalLifetimeManager());


            //let Web API know that Unity is going to be used as the dependency resolver
            config.DependencyResolver = new UnitySupport.UnityDependencyResolver(container);
        }
    }
}

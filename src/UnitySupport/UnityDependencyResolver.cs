/*
 * Lets Web API obtain services from a Unity container. GetService and GetServices turn a
 * ResolutionFailedException into null or an empty list, which Web API takes to mean that nothing
 * is registered, instead of failing the request. Each resolver owns the container it wraps, and
 * its Dispose releases that container.
 */
namespace room_custom_provider.UnitySupport
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Web.Http.Dependencies;
    using Unity;

    #endregion

    /// <summary>
    ///     Web API dependency resolver over a Unity container, a child container for each request scope
    /// </summary>
    public class UnityDependencyResolver : IDependencyResolver
    {
        private readonly IUnityContainer container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            try
            {
                return container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }

        public IDependencyScope BeginScope()
        {
            return new UnityDependencyResolver(container.CreateChildContainer());
        }

        public void Dispose()
        {
            // On the top resolver this disposes the root container; on a scope's resolver it
            // disposes only that scope's child container.
            container.Dispose();
        }
    }
}

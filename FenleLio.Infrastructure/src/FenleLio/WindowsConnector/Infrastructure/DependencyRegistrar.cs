/*
 * Builds the Unity container for the Windows connector and registers the HTTP, session, login,
 * machine, user and published-apps services on it. The HTTP handler and client provider are
 * singletons, and the API and application services are registered without a lifetime manager, so
 * Unity creates a new instance on each resolve.
 */
using System.Net.Http;
using Application.Services;
using Common;
using FenleLio.WindowsConnector.Application.Login;
using FenleLio.WindowsConnector.Application.Machines.Services;
using FenleLio.WindowsConnector.Application.Services.LoginApi;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using FenleLio.WindowsConnector.Application.User;
using Unity;
using Unity.Lifetime;
using FenleLio.WindowsConnector.Application.Services;
using Application.PublishedApps.Services;

namespace FenleLio.WindowsConnector.Infrastructure
{
	public static class DependencyRegistrar
	{
		/// <summary>
		/// Each call returns a new, separate container, so singletons are not shared between two
		/// containers.
		/// </summary>
		public static UnityContainer ConfigureContainer()
		{
			var container = new UnityContainer();
			RegisterTypes(container);
			return container;
		}

		internal static void RegisterTypes(IUnityContainer container)
		{
			// This must stay before the next line, because resolving HttpClientHandler there needs
			// this mapping; the cast only succeeds while the handler maps to TGHttpHandler.
			container.RegisterSingleton<HttpClientHandler, TGHttpHandler>();
			// This resolves that same singleton, so ISessionManager and HttpClientHandler are one object.
			container.RegisterInstance<ISessionManager>((TGHttpHandler)container.Resolve<HttpClientHandler>());
			// Registered as a concrete type, so callers resolve HttpClientProvider itself and not
			// an interface.
			container.RegisterSingleton<HttpClientProvider>();
			container.RegisterType<ILoginApiService, LoginApiService>();
			container.RegisterType<IMachinesApiService, MachinesApiService>();
			// The global:: prefix makes Application resolve from the root namespace, not as
			// FenleLio.WindowsConnector.Application.
			container.RegisterType<IUserService, global::Application.User.UserService>();
			container.RegisterType<IMachinesService, MachinesService>();
			container.RegisterType<IPublishedAppsService, PublishedAppsService>();
		}
	}
}

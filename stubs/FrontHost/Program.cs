// Stand-in for the point-of-sale host program: sets up the in-memory till behind PluginContext, loads
// the plug-in the way the host does (the IFrontPlugin type of its assembly, constructed without
// arguments), prints what the plug-in logs and notifies, and keeps running until the plug-in asks to
// shut down or standard input ends.
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Host;

namespace FrontHost
{
    internal static class Program
    {
        private static int Main()
        {
            var host = InMemoryHost.WithSmallRestaurant(PluginSetting("pin") ?? "12344321");
            host.Output = line => Console.WriteLine("[host] " + line);
            host.Install(new ConsoleLog());
            var shutdown = new ManualResetEvent(false);
            PluginContext.ShutdownHandler = reason =>
            {
                Console.WriteLine("[host] plug-in asked to shut down: " + reason);
                shutdown.Set();
            };

            var assembly = Assembly.Load("Resto.Front.Api.MineNor");
            var pluginType = LoadableTypes(assembly).Single(IsPlugin);
            Console.WriteLine("[host] loading " + pluginType.FullName);
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            Console.WriteLine("[host] plug-in loaded: menu buttons [" + string.Join(", ", host.MenuButtons.Keys) + "], payment systems [" +
                              string.Join(", ", host.PaymentSystems.Select(p => p.PaymentSystemName)) + "]");

            var input = new Thread(() =>
            {
                while (Console.ReadLine() != null) { }
                shutdown.Set();
            }) { IsBackground = true };
            input.Start();
            shutdown.WaitOne();

            try
            {
                plugin.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("[host] plug-in failed to dispose: " + e.GetType().Name + ": " + e.Message);
            }
            Console.WriteLine("[host] stopped");
            return 0;
        }

        /// <summary>The plug-in's types that load here (its WPF window does not load under Mono).</summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        /// <summary>A value of the plug-in's settings section in this host's config.</summary>
        private static string PluginSetting(string name) =>
            (ConfigurationManager.GetSection("applicationSettings/Resto.Front.Api.MineNor.Properties.Settings") as ClientSettingsSection)
            ?.Settings.Get(name)?.Value.ValueXml.InnerText;
    }
}

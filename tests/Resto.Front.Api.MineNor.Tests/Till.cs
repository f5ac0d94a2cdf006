using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Host;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Properties;
using Resto.Front.Api.MineNor.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.MineNor.Tests
{
    /// <summary>
    /// The in-memory till behind PluginContext, and MessageHandler built the way YandexSocket's
    /// constructor builds it, with what it sends collected.
    /// </summary>
    internal sealed class Till
    {
        public readonly InMemoryHost Host = InMemoryHost.WithSmallRestaurant(SettingsSecretWrapper.Pin);
        public readonly ConsoleLog Log = new ConsoleLog { Echo = false };
        public readonly List<string> Sent = new List<string>();
        public readonly MessageHandler Handler;

        public Till()
        {
            ApplyConfig();
            Host.Output = null;
            Host.Install(Log);
            var guestService = new GuestService(Host, Log);
            var reservationService = new ReservationService(Host, Log, guestService);
            var paymentService = new PaymentService(Host, Log);
            Handler = new MessageHandler(Log, reservationService, paymentService, guestService,
                text => { lock (Sent) Sent.Add(text); return Task.CompletedTask; },
                text => { lock (Sent) Sent.Add(text); });
        }

        /// <summary>
        /// Mono's settings provider reads the entry program's config (the test host's), not this
        /// assembly's .dll.config that .NET Framework gives the test domain: apply its plug-in section.
        /// </summary>
        public static void ApplyConfig()
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Resto.Front.Api.MineNor.Properties.Settings");
            foreach (SettingElement setting in section.Settings)
                Settings.Default[setting.Name] = Convert.ChangeType(setting.Value.ValueXml.InnerText, Settings.Default.Properties[setting.Name].PropertyType);
        }

        /// <summary>Hands one request to the handler and returns the reply it sends.</summary>
        public JObject Ask(string request)
        {
            var before = Sent.Count;
            Handler.HandleMessageAsync(request).GetAwaiter().GetResult();
            lock (Sent)
                return Sent.Skip(before).Select(JObject.Parse).Single(m => (string)m["type"] == "response");
        }

        /// <summary>A request of the ordering service, as it comes over the socket.</summary>
        public static string Request(string method, string version = "2.0", object args = null, object body = null, object data = null, object filters = null, string uuid = null) =>
            JsonConvert.SerializeObject(new
            {
                message_uuid = uuid ?? Guid.NewGuid().ToString(),
                headers = new Dictionary<string, object> { ["X-API-Version"] = version, ["method"] = method, ["args"] = args },
                body,
                data,
                filters,
            }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        /// <summary>The first message the plug-in sent by itself with that method, waiting for it up to ten seconds.</summary>
        public JObject Notification(string method)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (Sent)
                {
                    var found = Sent.Select(JObject.Parse).FirstOrDefault(m => (string)m["method"] == method);
                    if (found != null)
                        return found;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public Order OrderAt(int table, params (string number, decimal amount)[] items)
        {
            var order = new Order { TableList = { Host.Sections[0].TableList.Single(t => t.Number == table) }, Waiter = Host.Users[0] };
            foreach (var (number, amount) in items)
                order.Add(Host.Products.Single(p => p.Number == number), amount);
            return Host.AddOrder(order);
        }
    }
}

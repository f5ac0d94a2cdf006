/*
 * Runs the setup and socket code against a shared OrderingService fixture that stands in for the
 * remote service. The fixture issues tokens for its setup code and keeps a log of socket traffic
 * that tests read from a Mark position onward. It can also Type messages into open sockets. Setup
 * tests call YandexEdaClient directly. Socket tests build a YandexSocket from Settings.Default and
 * a fresh token, then wait for log lines such as "connected:" or replies prefixed "<- ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Host;
using Resto.Front.Api.MineNor.Properties;
using Xunit;

namespace Resto.Front.Api.MineNor.Tests
{
    /// <summary>
    /// IClassFixture gives every test in the class the same OrderingService instance, so each test
    /// takes a Mark before acting and only inspects log lines written after it.
    /// </summary>
    public class SetupAndSocketTests : IClassFixture<OrderingService>
    {
        private readonly OrderingService _service;

        public SetupAndSocketTests(OrderingService service) => _service = service;

        /// <summary>
        /// Each call connects anew, so every socket gets its own token, and the test fails at once
        /// if the fixture refuses the code.
        /// </summary>
        private static string Token()
        {
            var response = YandexEdaClient.Connect(OrderingService.Code, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), out var error);
            Assert.Null(error);
            return response.access_token;
        }

        [Fact]
        public void SetupExchangesTheCodeForSettingsTokenAndHash()
        {
            var connected = YandexEdaClient.Connect(OrderingService.Code, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), out var error);

            Assert.Null(error);
            Assert.Equal("pos-001", connected.settings["pos_id"]);
            Assert.False(string.IsNullOrEmpty(connected.access_token));
            Assert.False(string.IsNullOrEmpty(connected.hash));

            // Reading settings back with the issued token must give the same settings and hash,
            // and success shows as a null status with empty text.
            var again = YandexEdaClient.GetSettings(connected.access_token, "pos-001", out var status, out var text);
            Assert.Null(status);
            Assert.Equal(string.Empty, text);
            Assert.Equal(connected.settings, again.settings);
            Assert.Equal(connected.hash, again.hash);
        }

        [Fact]
        public void SetupRefusesAWrongCodeAndAnUnknownToken()
        {
            // A wrong code returns null with Unauthorized in the error argument, while an unknown
            // token also gives Unauthorized but carries a non-empty response text.
            Assert.Null(YandexEdaClient.Connect("wrong", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), out var error));
            Assert.Equal(HttpStatusCode.Unauthorized, error);

            Assert.Null(YandexEdaClient.GetSettings("unknown", "pos-001", out var status, out var text));
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.NotEmpty(text);
        }

        [Fact]
        public void SetupSendsItsSettingsToTheGroupsOtherTerminals()
        {
            var till = new Till();
            // The group now holds the main terminal plus this added one, so SyncSettings is
            // expected to hand the settings on exactly once.
            till.Host.HostGroup.Terminals.Add(new Terminal());
            var handed = new List<string>();
            // As the other terminal's plug-in registers it; the main terminal is skipped, so one call.
            till.Host.RegisterExternalOperation<string, string>("Resto.Front.Api.MineNor", "SetSettings", data => { handed.Add(data); return null; });

            MineNor.SyncSettings(new Dictionary<string, string> { ["pos_id"] = "pos-002", ["ff_table"] = "5" });

            // The exact string pins both the JSON shape and the key order, which follows the
            // dictionary's insertion order.
            Assert.Equal("{\"pos_id\":\"pos-002\",\"ff_table\":\"5\"}", Assert.Single(handed));
        }

        /// <summary>A socket made as MineNor.ConnectToWebsocket makes it, connected to the stand-in.</summary>
        private YandexSocket Connected(Till till)
        {
            // Taking the mark before connecting keeps WaitFor from matching a "connected:" line
            // left by an earlier test.
            var mark = _service.Mark();
            var socket = new YandexSocket(Settings.Default.server, Settings.Default.pos_id, till.Host.Restaurant.IikoUid, Token(), till.Log);
            // InitAsync is waited on synchronously, and a false result means the connection was
            // not set up.
            Assert.True(socket.InitAsync().GetAwaiter().GetResult());
            Assert.NotNull(_service.WaitFor(mark, line => line.StartsWith("connected:")));
            return socket;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SocketAnswersARequestTypedIntoTheService(bool native)
        {
            var till = new Till();
            // Settings.Default is shared by all tests, so the finally block restores the value to
            // true even when an assertion fails.
            Settings.Default["use_native_websocket"] = native;
            try
            {
                using (Connected(till))
                {
                    var mark = _service.Mark();
                    // The message_uuid includes the parameter so the replies from the two theory
                    // runs cannot be mistaken for each other.
                    _service.Type("{\"message_uuid\":\"hall-" + native + "\",\"headers\":{\"X-API-Version\":\"2.0\",\"method\":\"get_hall_plan\"}}");

                    var reply = _service.WaitFor(mark, line => line.StartsWith("<- ") && line.Contains("hall-" + native));
                    Assert.NotNull(reply);
                    // Substring(3) strips the "<- " prefix before the rest of the line is parsed
                    // as JSON.
                    var json = JObject.Parse(reply.Substring(3));
                    Assert.Equal("response", (string)json["type"]);
                    Assert.Equal(200, (int)json["headers"]["code"]);
                    Assert.Equal(5, json["body"]["sections"][0]["tables"].Count());
                }
            }
            finally
            {
                Settings.Default["use_native_websocket"] = true;
            }
        }

        [Fact]
        public void SocketConnectsAgainAfterTheServiceClosesIt()
        {
            var till = new Till();
            using (Connected(till))
            {
                var mark = _service.Mark();
                // Sending "close" makes the fixture drop the connection, and the 45 s timeout
                // leaves room for the 30 s reconnect delay.
                _service.Type("close");

                // The receive loop waits 30 s before it connects again.
                Assert.NotNull(_service.WaitFor(mark, line => line.StartsWith("connected:"), 45));
            }
        }

        [Fact]
        public void NotificationsOfOrdersAndReservesGoToTheService()
        {
            var till = new Till();
            var order = till.OrderAt(1, ("101", 1m));
            var reserve = new Reserve { Order = order, TableList = order.TableList, EstimatedStartTime = new DateTime(2030, 1, 10, 19, 0, 0), GuestsCount = 2 };
            // Linking the order back to the reserve lets a notification that names only the order
            // still reach the reserve.
            order.ReserveId = reserve.Id;
            till.Host.Reserves.Add(reserve);
            using (var socket = Connected(till))
            {
                var mark = _service.Mark();

                // As MineNor.OnNext hands the host's notifications on.
                socket.Notification("create_reserve", order.Id, reserve.Id);
                // Only the order id is passed here, yet the check below expects the reserve id in
                // the message, so the socket must resolve the reserve itself.
                socket.Notification("close_order", order.Id);
                socket.OrderChangedNotification(order.Id);

                // Each WaitFor scans from the same mark, so the three messages are found whatever
                // order they arrive in.
                var created = JObject.Parse(_service.WaitFor(mark, line => line.Contains("\"create_reserve\"")).Substring(3));
                Assert.Equal(reserve.Id, (Guid)created["response"]["reservationId"]);
                Assert.Equal(order.Id, (Guid)created["response"]["orders"][0]["orderId"]);
                Assert.Equal(2, (int)created["response"]["guestCount"]);
                Assert.NotNull(_service.WaitFor(mark, line => line.Contains("\"close_order\"") && line.Contains(reserve.Id.ToString())));
                Assert.NotNull(_service.WaitFor(mark, line => line.Contains("\"order_changed\"") && line.Contains(order.Id.ToString())));
            }
        }

        [Fact]
        public void SocketWithAWrongTokenIsRefused()
        {
            var till = new Till();
            var mark = _service.Mark();
            using (var socket = new YandexSocket(Settings.Default.server, Settings.Default.pos_id, till.Host.Restaurant.IikoUid, "wrong", till.Log))
            {
                // The result is ignored here, because the refusal is checked through the host
                // message and through no "connected:" line appearing within 2 s.
                socket.InitAsync().GetAwaiter().GetResult();

                Assert.Contains(till.Host.Messages, m => m.Contains("Соединение не установлено"));
                Assert.Null(_service.WaitFor(mark, line => line.StartsWith("connected:"), 2));
            }
        }
    }
}

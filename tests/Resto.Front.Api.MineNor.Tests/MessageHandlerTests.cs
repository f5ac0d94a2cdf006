/*
 * Tests feed request JSON text to a Till through Ask and read the reply as a JSON tree: one checks
 * the hall plan against the host's sections, the other blanks the pin setting and expects freezing
 * an order to be refused.
 */
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Properties;
using Xunit;

namespace Resto.Front.Api.MineNor.Tests
{
    public class MessageHandlerTests
    {
        [Fact]
        public void GetHallPlanAnswersWithTheSectionsAndTables()
        {
            var till = new Till();

            // The request names the method and API version in its headers, and the reply must echo
            // its message_uuid.
            var reply = till.Ask("{\"message_uuid\":\"m1\",\"headers\":{\"X-API-Version\":\"2.0\",\"method\":\"get_hall_plan\"}}");

            Assert.Equal("m1", (string)reply["message_uuid"]);
            Assert.Equal(200, (int)reply["headers"]["code"]);
            var section = reply["body"]["sections"].Single();
            Assert.Equal("Основной зал", (string)section["section"]["name"]);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, section["tables"].Select(t => (int)t["number"]));
            Assert.Equal(5, section["schema"]["tableElements"].Count());
            // Schema elements point at tables by the host's table Id, so the first element must
            // carry the first table's Id.
            Assert.Equal(till.Host.Sections[0].TableList[0].Id.ToString(), (string)section["schema"]["tableElements"][0]["tableId"]);
        }

        [Fact]
        public void AnEmptyPinSettingAuthenticatesNoOne()
        {
            var till = new Till();
            var order = till.OrderAt(1, ("101", 1m));
            // Settings.Default is shared across tests, so Till.ApplyConfig runs in the finally
            // block even when an assertion fails.
            Settings.Default["pin"] = "";
            try
            {
                var reply = till.Ask(Till.Request("freeze_order", args: new { order_uuid = order.Id.ToString() }));

                Assert.NotEqual(200, (int)reply["headers"]["code"]);
                // An unchanged New status shows the refused request left the order untouched.
                Assert.Equal(OrderStatus.New, order.Status);
            }
            finally
            {
                Till.ApplyConfig();
            }
        }
    }
}

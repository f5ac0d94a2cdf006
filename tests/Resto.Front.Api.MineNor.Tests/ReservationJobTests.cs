/*
 * Checks the reservation jobs against the host of a fresh Till. create_reservation,
 * update_reservation and remove_reservation change the host's Reserves and Clients, and
 * get_tables_status reads them back together with orders. Request fields go in data, built by
 * ReservationData with defaults that each test overrides one at a time. Create sends one request
 * and returns the host reserve by the id in the reply. Reserves default to 19:00 for 120 minutes,
 * so overlaps come from reusing a table at a nearby time.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.MineNor.Tests
{
    public class ReservationJobTests
    {
        private readonly Till _till = new Till();

        /// <summary>
        /// Looks tables up by number on the first section; Single throws if that number is missing.
        /// </summary>
        private Guid TableId(int number) => _till.Host.Sections[0].TableList.Single(t => t.Number == number).Id;

        /// <summary>
        /// Type 0 with no orders gives a plain reserve, and passing orders makes a banquet. time is
        /// combined with the fixed date into the start time, and duration is in minutes.
        /// </summary>
        private object ReservationData(int table = 1, string time = "19:00:00", string phone = "+79990000001", string comment = "У окна", object orders = null, int duration = 120) => new
        {
            type = 0,
            date = "2030-01-10",
            time,
            server_time = "2030-01-01T10:00:00",
            guest_count = 4,
            duration,
            comment,
            client = new { phone, name = "Анна" },
            table_id_list = new[] { TableId(table) },
            orders,
        };

        private Reserve Create(object data)
        {
            // The new id is read from body.response.reservationId, and the reserve is then found
            // in the host by that id.
            var id = (Guid)_till.Ask(Till.Request("create_reservation", data: data))["body"]["response"]["reservationId"];
            return _till.Host.Reserves.Single(r => r.Id == id);
        }

        [Fact]
        public void CreateReservationMakesAReserveWithItsTablesAndClient()
        {
            var reply = _till.Ask(Till.Request("create_reservation", data: ReservationData(2)));

            Assert.Equal("success", (string)reply["body"]["status"]);
            var reserve = _till.Host.Reserves.Single();
            Assert.Equal((Guid)reply["body"]["response"]["reservationId"], reserve.Id);
            Assert.False(reserve.IsBanquet);
            // The start is the request's date at 19:00, and 120 becomes a two-hour Duration.
            Assert.Equal(new DateTime(2030, 1, 10, 19, 0, 0), reserve.EstimatedStartTime);
            Assert.Equal(TimeSpan.FromMinutes(120), reserve.Duration);
            Assert.Equal(TableId(2), reserve.Tables.Single().Id);
            Assert.Equal("Анна", reserve.Client.Name);
            // The client is created in the host with the phone the request gave.
            Assert.Equal("+79990000001", _till.Host.Clients.Single().Phones.Single().Value);
        }

        [Fact]
        public void CreateReservationWithOrdersMakesABanquetWithItsOrderAndItems()
        {
            var sourCream = _till.Host.Products.Single(p => p.Number == "900");
            // Items are named by product number, while modifiers are named by product id.
            var items = new[] { new { number = "101", quantity = 2, modificators = new[] { new { id = sourCream.Id.ToString(), quantity = 1 } } } };

            var banquet = Create(ReservationData(orders: new[] { new { items } }));

            Assert.True(banquet.IsBanquet);
            var order = (Order)banquet.Order;
            Assert.Equal(banquet.Id, order.ReserveId);
            var item = order.Items.OfType<ProductItem>().Single();
            Assert.Equal(("101", 2m), (item.Product.Number, item.Amount));
            Assert.Equal(sourCream.Id, item.AssignedModifiers.Single().Product.Id);
            // 730 is 2 × 350 for the 101 items plus what modifier 900 adds.
            Assert.Equal(730m, order.ResultSum);
        }

        [Fact]
        public void UpdateReservationChangesGuestsTimeDurationCommentAndTables()
        {
            var reserve = Create(ReservationData());

            // Only the fields sent change, and the new time keeps the reserve's existing date.
            var reply = _till.Ask(Till.Request("update_reservation", data: new
            {
                reserve_id = reserve.Id,
                time = "20:30:00",
                guest_count = 6,
                duration = 90,
                comment = "День рождения",
                table_id_list = new[] { TableId(3) },
            }));

            Assert.Equal(6, (int)reply["body"]["response"]["guestCount"]);
            Assert.Equal((6, "День рождения"), (reserve.GuestsCount, reserve.Comment));
            Assert.Equal(new DateTime(2030, 1, 10, 20, 30, 0), reserve.EstimatedStartTime);
            Assert.Equal(TimeSpan.FromMinutes(90), reserve.Duration);
            Assert.Equal(TableId(3), reserve.Tables.Single().Id);
        }

        [Fact]
        public void UpdateReservationChangesTheBanquetItems()
        {
            var sourCream = _till.Host.Products.Single(p => p.Number == "900").Id.ToString();
            var banquet = Create(ReservationData(orders: new[] { new { items = new[] { new { number = "101", quantity = 2, modificators = new[] { new { id = sourCream, quantity = 1 } } } } } }));

            // The orders sent replace the banquet items: 101 goes from 2 to 3, 201 is added, and
            // the 101 modifier goes to 2.
            _till.Ask(Till.Request("update_reservation", data: new
            {
                reserve_id = banquet.Id,
                orders = new[] { new { items = new[] { new { number = "101", quantity = 3, modificators = new object[] { new { id = sourCream, quantity = 2 } } }, new { number = "201", quantity = 1, modificators = new object[0] } } } },
            }));

            var items = banquet.Order.Items.OfType<ProductItem>().Select(i => (i.Product.Number, i.Amount));
            Assert.Equal(new[] { ("101", 3m), ("201", 1m) }, items);
            Assert.Equal(2m, banquet.Order.Items.OfType<ProductItem>().First().AssignedModifiers.Single().Amount);
        }

        [Fact]
        public void UpdateReservationWithANewPhoneRecreatesTheReserve()
        {
            var reserve = Create(ReservationData());

            // A new phone is not applied in place. The old reserve is closed with reason Other and
            // a new one is made; the reply holds both ids, and an update_reservation notification
            // carries the new one.
            var reply = _till.Ask(Till.Request("update_reservation", data: new { reserve_id = reserve.Id, client = new { phone = "+79990000002", name = "Анна" } }));

            Assert.Equal(reserve.Id, (Guid)reply["body"]["response"]["parentReservationId"]);
            Assert.Equal((ReserveStatus.Closed, ReserveCancelReason.Other), (reserve.Status, reserve.CancelReason.Value));
            var recreated = _till.Host.Reserves.Single(r => r.Status == ReserveStatus.New);
            Assert.Equal(recreated.Id, (Guid)reply["body"]["response"]["reservationId"]);
            Assert.Equal("+79990000002", recreated.Client.Phones.Single().Value);
            Assert.Equal(recreated.Id, (Guid)_till.Notification("update_reservation")["response"]["reservationId"]);

            // Sending the same phone without a name leaves the client's name as it was.
            _till.Ask(Till.Request("update_reservation", data: new { reserve_id = recreated.Id, client = new { phone = "+79990000002" } }));
            Assert.Equal("Анна", recreated.Client.Name);
        }

        [Fact]
        public void UpdateReservationWithANewPhoneRecreatesABanquetWithItsModifiers()
        {
            var sourCream = _till.Host.Products.Single(p => p.Number == "900");
            var banquet = Create(ReservationData(orders: new[] { new { items = new[] { new { number = "101", quantity = 1, modificators = new[] { new { id = sourCream.Id.ToString(), quantity = 2 } } } } } }));

            // Recreating a banquet copies its items with their modifier amounts, here 2, and the
            // notification lists the modifier by id with quantity 2.
            var reply = _till.Ask(Till.Request("update_reservation", data: new { reserve_id = banquet.Id, client = new { phone = "+79990000002", name = "Анна" } }));

            var recreated = _till.Host.Reserves.Single(r => r.Id == (Guid)reply["body"]["response"]["reservationId"]);
            var modifier = recreated.Order.Items.OfType<ProductItem>().Single().AssignedModifiers.Single();
            Assert.Equal((sourCream.Id, 2m), (modifier.Product.Id, modifier.Amount));
            var notified = _till.Notification("update_reservation")["response"]["orders"][0]["items"][0]["modificators"].Single();
            Assert.Equal((sourCream.Id, 2), ((Guid)notified["id"], (int)notified["quantity"]));
        }

        [Fact]
        public void UpdateReservationIsRefusedForAClosedReserveAndForAnOverlapOnItsNewTables()
        {
            // Three reserves at 19:00 on tables 1, 2 and 3, the first one cancelled. Moving the
            // table-3 reserve onto table 2 overlaps the reserve already there.
            var closed = Create(ReservationData(1));
            _till.Host.CancelReserve(closed, ReserveCancelReason.Other, null);
            Create(ReservationData(2, phone: "+79990000002"));
            var moving = Create(ReservationData(3, phone: "+79990000003"));

            var closedReply = _till.Ask(Till.Request("update_reservation", data: new { reserve_id = closed.Id, comment = "Поздно" }));
            var overlapReply = _till.Ask(Till.Request("update_reservation", data: new { reserve_id = moving.Id, table_id_list = new[] { TableId(2) } }));

            // Both refusals leave the reserves unchanged.
            Assert.NotEqual(200, (int)closedReply["headers"]["code"]);
            Assert.Equal("У окна", closed.Comment);
            Assert.NotEqual(200, (int)overlapReply["headers"]["code"]);
            Assert.Equal(TableId(3), moving.Tables.Single().Id);
        }

        [Fact]
        public void RemoveReservationCancelsTheReserveWithTheReason()
        {
            var reserve = Create(ReservationData());

            // cancel_reason_code is matched to the ReserveCancelReason of the same name.
            var reply = _till.Ask(Till.Request("remove_reservation", data: new { reserve_id = reserve.Id, cancel_reason_code = "ClientRefused" }));

            Assert.Equal(200, (int)reply["headers"]["code"]);
            Assert.Equal((ReserveStatus.Closed, ReserveCancelReason.ClientRefused), (reserve.Status, reserve.CancelReason.Value));
        }

        [Fact]
        public void RemoveReservationRefusesAClosedReserveAStartedBanquetAndAnUnknownId()
        {
            var closed = Create(ReservationData(1));
            _till.Host.CancelReserve(closed, ReserveCancelReason.Other, null);
            var started = Create(ReservationData(2));
            // Made into a started banquet by hand, so remove must refuse it.
            started.IsBanquet = true;
            started.Status = ReserveStatus.Started;

            // 409 for a closed reserve and for a started banquet, 404 for an id the host doesn't
            // hold.
            Assert.Equal(409, (int)_till.Ask(Till.Request("remove_reservation", data: new { reserve_id = closed.Id }))["headers"]["code"]);
            Assert.Equal(409, (int)_till.Ask(Till.Request("remove_reservation", data: new { reserve_id = started.Id }))["headers"]["code"]);
            Assert.Equal(404, (int)_till.Ask(Till.Request("remove_reservation", data: new { reserve_id = Guid.NewGuid() }))["headers"]["code"]);
            Assert.Equal(ReserveStatus.Started, started.Status);
        }

        [Fact]
        public void GetTablesStatusAnswersFromReservesAndOrdersByTheFilters()
        {
            var reserve = Create(ReservationData(1));
            var order = _till.OrderAt(2, ("101", 1m));

            // Without filters, the tables are the reserved table 1 followed by the ordered table
            // 2. table_id_list narrows the answer to table 1, and reserve = false keeps only the
            // tables with orders.
            var all = _till.Ask(Till.Request("get_tables_status"))["body"]["response"].Single()["tables"];
            var firstTable = _till.Ask(Till.Request("get_tables_status", filters: new { table_id_list = new[] { TableId(1) } }))["body"]["response"].Single()["tables"];
            var ordersOnly = _till.Ask(Till.Request("get_tables_status", filters: new { reserve = false }))["body"]["response"].Single()["tables"];

            Assert.Equal(new[] { reserve.Id.ToString(), null }, all.Select(t => (string)t["reservationId"]));
            // An ISO 8601 value, which the JSON reader takes for a date.
            Assert.Equal(JTokenType.Date, all[0]["dateTime"].Type);
            Assert.Equal(order.Id, (Guid)all[1]["orderId"]);
            Assert.Equal(1, (int)firstTable.Single()["tableNumber"]);
            Assert.Equal(order.Id, (Guid)ordersOnly.Single()["orderId"]);
        }

        [Fact]
        public void CreateReservationMistakesAreAnsweredAsFailures()
        {
            // Table 1 is now reserved from 19:00 to 21:00.
            Create(ReservationData(1));

            // A request with no data block and one with an empty comment must both be refused.
            var noData = _till.Ask(Till.Request("create_reservation"));
            var noComment = _till.Ask(Till.Request("create_reservation", data: ReservationData(2, comment: "")));
            // 20:00 starts inside the existing slot, and 17:00 for 240 minutes (to 21:00) encloses
            // it, so both are refused. 17:00 for 120 minutes ends at 19:00 exactly and is allowed.
            var overlap = _till.Ask(Till.Request("create_reservation", data: ReservationData(1, "20:00:00", "+79990000003")));
            var enclosing = _till.Ask(Till.Request("create_reservation", data: ReservationData(1, "17:00:00", "+79990000004", duration: 240)));
            var backToBack = _till.Ask(Till.Request("create_reservation", data: ReservationData(1, "17:00:00", "+79990000005")));

            // Errors come back in two shapes: a plain body.error for the missing block, and
            // body.headers.Error.Message for a rejected reserve.
            Assert.Equal("блок data не найден", (string)noData["body"]["error"]);
            Assert.Contains("comment", (string)noComment["body"]["headers"]["Error"]["Message"]);
            Assert.Equal("Невозможно создать резерв на указанное время", (string)overlap["body"]["headers"]["Error"]["Message"]);
            Assert.Equal("Невозможно создать резерв на указанное время", (string)enclosing["body"]["headers"]["Error"]["Message"]);
            Assert.Equal("success", (string)backToBack["body"]["status"]);
            // Only the first reserve and the back-to-back one were made.
            Assert.Equal(2, _till.Host.Reserves.Count);
        }
    }
}

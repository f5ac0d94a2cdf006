/*
 * Drives the plug-in's order jobs through Till: each test builds orders on a table with OrderAt,
 * sends a request made by Till.Request through Ask, then checks the JSON reply, any notification
 * the plug-in sends afterward (read with Notification) and the host's order state. Prices follow
 * from the asserts: 101 costs 350, 102 costs 280 and 201 costs 120. An order holding both 101 and
 * 201 is split into two children when fiscalized. The FastFood tests put its static state back in
 * finally blocks, since xUnit recreates only the instance fields.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Models;
using Settings = Resto.Front.Api.MineNor.Properties.Settings;
using Xunit;

namespace Resto.Front.Api.MineNor.Tests
{
    public class OrderJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own Till and host.
        /// </summary>
        private readonly Till _till = new Till();

        /// <summary>
        /// Builds the fiscalize_order body. The amount must match what the order owes, for example
        /// 700 for two of 101 at 350. The name picks which host payment type pays, while the method
        /// id and currency stay fixed.
        /// </summary>
        private static object PaymentInfo(decimal amount, string name = "YandexEda") =>
            new { payment_info = new { amount, payment_method_name = name, payment_method_id = "card-1", currency = "RUB" } };

        [Fact]
        public void GetTableV2AnswersWithTheOpenOrdersOfTheTable()
        {
            // Two of 101 at 350 each go on table 2, and the order on table 3 is one the reply must
            // leave out.
            var order = _till.OrderAt(2, ("101", 2m));
            _till.OrderAt(3, ("201", 1m));

            var reply = _till.Ask(Till.Request("get_table", args: new { table_id = "2" }));

            var orders = (JArray)reply["body"]["orders"];
            Assert.Equal(order.Id.ToString(), (string)orders.Single()["order_uuid"]);
            // amount is the order total, 2 × 350 = 700, while the item price checked below is the
            // unit price, 350.
            Assert.Equal(700m, (decimal)orders[0]["amount"]);
            Assert.Equal((int)State.open, (int)orders[0]["status"]);
            Assert.Equal(350m, (decimal)orders[0]["items"][0]["price"]);
        }

        [Fact]
        public void GetTableV1AnswersTheFastFoodTableFromTheCurrentOrder()
        {
            var order = _till.OrderAt(1, ("201", 1m));
            // get_table v1 for the fast-food table answers from the static FastFood.CurrentOrder,
            // set here by hand; finally clears it so no other test sees this order.
            FastFood.CurrentOrder = order;
            try
            {
                var reply = _till.Ask(Till.Request("get_table", "1", new { table_id = Settings.Default.ff_table }));

                Assert.Equal(order.Id.ToString(), (string)reply["body"]["orders"].Single()["order_uuid"]);
            }
            finally
            {
                FastFood.CurrentOrder = null;
            }
        }

        /// <summary>
        /// Versions "1" and "2.0" must freeze the same way.
        /// </summary>
        [Theory]
        [InlineData("1")]
        [InlineData("2.0")]
        public void FreezeOrderPrintsTheItemsAndBillsTheOrder(string version)
        {
            var order = _till.OrderAt(1, ("101", 1m), ("102", 1m));

            var reply = _till.Ask(Till.Request("freeze_order", version, new { order_uuid = order.Id.ToString() }));

            Assert.Equal(200, (int)reply["headers"]["code"]);
            // The reply status is the plug-in's State value as an int. The host order itself moves
            // to Bill, and every product item gets a print time.
            Assert.Equal((int)State.freeze, (int)reply["body"]["status"]);
            Assert.Equal(OrderStatus.Bill, order.Status);
            Assert.All(order.Items.OfType<ProductItem>(), item => Assert.NotNull(item.PrintTime));
        }

        [Fact]
        public void FiscalizeOrderAnswersReceivedThenReportsTheChequeAsCheckFiscal()
        {
            var order = _till.OrderAt(1, ("101", 2m));

            // The reply only acknowledges receipt. The fiscal outcome arrives separately as a
            // check_fiscal notification, and its comment serves as the assert message on failure.
            var reply = _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(700m)));

            Assert.Equal("received", (string)reply["body"]["status"]);
            var check = _till.Notification("check_fiscal");
            Assert.True((bool)check["body"]["fiscalized"], (string)check["body"]["comment"]);
            Assert.False((bool)check["body"]["split_info"]["is_split"]);
            // A non-split order is fiscalized before payment and carries one payment of the whole
            // 700 on the type named in PaymentInfo.
            Assert.True(order.IsFiscalizedBeforePayment);
            Assert.Equal(700m, order.Payments.Single(p => p.Type.Name == "YandexEda").Sum);

            // A second fiscalize_order for the already fiscalized order, sent with another method
            // id and no name, still reports fiscalized and adds no second payment.
            var repeat = NextCheckFiscal(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: new { payment_info = new { amount = 700m, payment_method_id = "card-2" } }));
            Assert.True((bool)repeat["body"]["fiscalized"], (string)repeat["body"]["comment"]);
            Assert.Single(order.Payments);
        }

        /// <summary>Sends a request and returns the check_fiscal that follows it.</summary>
        private JObject NextCheckFiscal(string request)
        {
            // Sent is cleared under a lock on itself before asking, so the check_fiscal read back
            // belongs to this request and not to an earlier one in the same test.
            lock (_till.Sent)
                _till.Sent.Clear();
            _till.Ask(request);
            return _till.Notification("check_fiscal");
        }

        [Fact]
        public void FiscalizeOrderPaysWithThePaymentTypeTheRequestNames()
        {
            var order = _till.OrderAt(1, ("101", 1m));

            // 350 covers one 101, and the name given decides which host payment type pays it.
            var check = NextCheckFiscal(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(350m, "Наличные")));

            Assert.True((bool)check["body"]["fiscalized"], (string)check["body"]["comment"]);
            Assert.Equal("Наличные", order.Payments.Single().Type.Name);
        }

        [Fact]
        public void FiscalizeOrderSplitsAnOrderOfTwoCashRegisters()
        {
            // 470 = 350 for the 101 child + 120 for the 201 child.
            var order = _till.OrderAt(1, ("101", 1m), ("201", 1m));

            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(470m)));

            var check = _till.Notification("check_fiscal");
            Assert.True((bool)check["body"]["split_info"]["is_split"]);
            Assert.True((bool)check["body"]["fiscalized"], (string)check["body"]["comment"]);
            Assert.Equal(470m, (decimal)check["body"]["payment_info"]["amount"]);
            // After the split the parent is gone from the host and its children are the only
            // orders. They are paid 350 then 120 in host order, and ExternalDataHelper records
            // them as the parent's children.
            Assert.Null(_till.Host.TryGetOrderById(order.Id));
            var children = _till.Host.Orders;
            Assert.Equal(new[] { 350m, 120m }, children.Select(c => c.Payments.Single().Sum));
            Assert.All(children, c => Assert.True(c.IsFiscalizedBeforePayment));
            Assert.Equal(children.Select(c => c.Id), ExternalDataHelper.GetChildOrders(order.Id));
        }

        [Fact]
        public void FiscalizeOrderOfASplitReportsAChildTheAmountLeavesUncovered()
        {
            var order = _till.OrderAt(1, ("101", 1m), ("201", 1m));

            // 350 covers only the 101 child and leaves the 201 child's 120 uncovered, so the check
            // as a whole is not fiscalized and the children report true, then false.
            var check = NextCheckFiscal(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(350m)));

            Assert.False((bool)check["body"]["fiscalized"]);
            Assert.Equal(new[] { true, false }, check["body"]["split_info"]["children"].Select(c => (bool)c["fiscalized"]));

            // Again, by the parent's id: the uncovered child has no amount of its own.
            var again = NextCheckFiscal(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(470m)));
            // Even 470, the full split total, leaves the second child unfiscalized.
            Assert.Equal(new[] { true, false }, again["body"]["split_info"]["children"].Select(c => (bool)c["fiscalized"]));
        }

        [Fact]
        public void PayOrderV2PaysAndClosesTheOrder()
        {
            var order = _till.OrderAt(1, ("101", 1m));

            // The body names no payment method, so the order is paid for its full 350 on the
            // payment type PaymentInfo uses by default, then closed.
            var reply = _till.Ask(Till.Request("pay_order", args: new { order_uuid = order.Id.ToString() }, body: new { success = true }));

            Assert.Equal(200, (int)reply["headers"]["code"]);
            // v2 answers with a payload list holding one entry per paid order.
            Assert.Equal((int)State.paid, (int)reply["body"]["payload"][0]["status"]);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(350m, order.ProcessedPaymentsSum);
            Assert.Equal("YandexEda", order.Payments.Single().Type.Name);
        }

        [Fact]
        public void PayOrderV2WithoutAPointOfSaleAnswersThePaidOrder()
        {
            // With no point of sale in the host, pay_order must still answer 200 and close the
            // order.
            _till.Host.PointsOfSale.Clear();
            var order = _till.OrderAt(1, ("101", 1m));

            var reply = _till.Ask(Till.Request("pay_order", args: new { order_uuid = order.Id.ToString() }, body: new { success = true }));

            Assert.Equal(200, (int)reply["headers"]["code"]);
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void PayOrderV2WithAnotherPaymentMethodThanAtFiscalizationSendsOrderChanged()
        {
            var order = _till.OrderAt(1, ("101", 1m));
            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(350m)));
            Assert.NotNull(_till.Notification("check_fiscal"));

            // Paying with a method name other than the one used at fiscalization makes the plug-in
            // send order_changed for this order, and the order still closes.
            _till.Ask(Till.Request("pay_order", args: new { order_uuid = order.Id.ToString() }, body: new { success = true, payment_method_name = "SBP" }));

            Assert.Equal(order.Id.ToString(), (string)_till.Notification("order_changed")["body"]["order_uuid"]);
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void PayOrderV2OfASplitParentPaysItsChildren()
        {
            // Fiscal cheques before payment are switched on for the first section before the split
            // happens.
            _till.Host.Sections[0].FiscalChequeBeforePaymentEnabled = true;
            var order = _till.OrderAt(1, ("101", 1m), ("201", 1m));
            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(470m)));
            Assert.NotNull(_till.Notification("check_fiscal"));

            var reply = _till.Ask(Till.Request("pay_order", args: new { order_uuid = order.Id.ToString() }, body: new { success = true }));

            // Paying the parent's id pays each of its two children, and every payload entry points
            // back to the parent.
            Assert.Equal(2, reply["body"]["payload"].Count());
            Assert.All(_till.Host.Orders, child => Assert.Equal(OrderStatus.Closed, child.Status));
            Assert.All(reply["body"]["payload"], o => Assert.Equal(order.Id.ToString(), (string)o["parent_order_uuid"]));
        }

        [Fact]
        public void PayOrderV2OfASplitParentClosesAZeroTotalChild()
        {
            _till.Host.Sections[0].FiscalChequeBeforePaymentEnabled = true;
            var tea = _till.Host.Products.Single(p => p.Number == "201");
            // The free product takes 201's cooking place type, which puts it in a child whose
            // total is 0. PaymentInfo(350m) then covers the 101 child alone.
            _till.Host.Products.Add(new Product { Number = "202", Name = "Вода", Price = 0m, CookingPlaceType = tea.CookingPlaceType });
            var order = _till.OrderAt(1, ("101", 1m), ("202", 1m));
            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(350m)));
            Assert.NotNull(_till.Notification("check_fiscal"));

            var reply = _till.Ask(Till.Request("pay_order", args: new { order_uuid = order.Id.ToString() }, body: new { success = true }));

            // Paying the parent must also close the zero-total child, not only the 101 one.
            Assert.Equal(200, (int)reply["headers"]["code"]);
            Assert.All(_till.Host.Orders, child => Assert.Equal(OrderStatus.Closed, child.Status));
        }

        [Fact]
        public void PayOrderV1PaysTheOrderWithTheYandexEdaPayment()
        {
            var order = _till.OrderAt(1, ("102", 2m));

            // v1 is asked for with version "1" and answers with a single order object instead of a
            // payload list.
            var reply = _till.Ask(Till.Request("pay_order", "1", new { order_uuid = order.Id.ToString() }, new { success = true }));

            Assert.Equal(order.Id.ToString(), (string)reply["body"]["order"]["order_uuid"]);
            Assert.Equal(OrderStatus.Closed, order.Status);
            // The whole 560 = 2 × 280 goes on the plug-in's MineNor.PaymentType.
            Assert.Equal(560m, order.Payments.Single(p => p.Type.Id == MineNor.PaymentType.Id).Sum);
        }

        [Fact]
        public void CancelFiscalizationRemovesTheYandexEdaPaymentAndCancelsTheBill()
        {
            var order = _till.OrderAt(1, ("101", 1m));
            // Builds the fiscalized state by hand: first a plug-in payment carrying
            // YandexSocket.AdditionalData, then a bill.
            _till.Host.AddPaymentItem(350m, YandexSocket.AdditionalData, MineNor.PaymentType, order, null);
            _till.Host.BillOrder(order, 1, null);

            var reply = _till.Ask(Till.Request("cancel_fiscalization", args: new { order_uuid = order.Id.ToString() }));

            Assert.Equal("success", (string)reply["headers"]["status"]);
            // Cancelling removes that payment and takes the order from Bill back to New.
            Assert.Empty(order.Payments);
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void CancelFiscalizationOfASplitParentCancelsTheChildrenThatAreLeft()
        {
            var order = _till.OrderAt(1, ("101", 1m), ("201", 1m));
            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(470m)));
            Assert.NotNull(_till.Notification("check_fiscal"));
            // One child is removed from the host by hand. The cancel must cope with a child that
            // no longer exists and still clear the payment of the one that is left.
            var gone = _till.Host.Orders[1];
            _till.Host.Orders.Remove(gone);

            var reply = _till.Ask(Till.Request("cancel_fiscalization", args: new { order_uuid = order.Id.ToString() }));

            Assert.Equal("success", (string)reply["headers"]["status"]);
            Assert.Empty(_till.Host.Orders.Single().Payments);
        }

        [Fact]
        public void CancelFiscalizationOfAClosedOrderIsRefused()
        {
            var order = _till.OrderAt(1, ("101", 1m));
            // Pays and closes the order with the host's second payment type, not the plug-in's, so
            // the order is already Closed when the cancel arrives.
            _till.Host.AddPaymentItem(350m, null, _till.Host.PaymentTypes[1], order, null);
            _till.Host.PayOrder(order, true, null);

            var reply = _till.Ask(Till.Request("cancel_fiscalization", args: new { order_uuid = order.Id.ToString() }));

            Assert.Equal(400, (int)reply["headers"]["code"]);
            Assert.Equal("Заказ уже закрыт", (string)reply["body"]["error"]);
        }

        [Fact]
        public void GetOrderAnswersWithTheOrderAndItsUnitPrices()
        {
            var order = _till.OrderAt(4, ("101", 2m));

            // get_order takes its arguments in data, not in args.
            var reply = _till.Ask(Till.Request("get_order", data: new { order_uuid = order.Id.ToString() }));

            var data = reply["body"]["data"].Single();
            // result_sum is 2 × 350 = 700, and each item shows the unit price 350 with no
            // discount.
            Assert.Equal(700m, (decimal)data["result_sum"]);
            Assert.Equal(350m, (decimal)data["items"][0]["price"]);
            Assert.Equal(0m, (decimal)data["items"][0]["discount"]);
        }

        [Fact]
        public void GetOrderOfASplitParentAnswersWithItsChildren()
        {
            var order = _till.OrderAt(1, ("101", 1m), ("201", 1m));
            _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(470m)));
            Assert.NotNull(_till.Notification("check_fiscal"));

            var reply = _till.Ask(Till.Request("get_order", data: new { order_uuid = order.Id.ToString() }));

            var data = (JArray)reply["body"]["data"];
            // A split parent's id answers with the children in the host's order, and each child
            // names the parent.
            Assert.Equal(_till.Host.Orders.Select(o => o.Id.ToString()), data.Select(d => (string)d["order_uuid"]));
            Assert.All(data, d => Assert.Equal(order.Id.ToString(), (string)d["parent_order_uuid"]));
        }

        [Fact]
        public void ForceReinitClearsTheSetup()
        {
            // Settings.Default is shared by the whole process, and force_reinit must reset both of
            // these values.
            Settings.Default.setting_completed = true;
            Settings.Default.api_key = "key";

            _till.Ask(Till.Request("force_reinit"));

            Assert.False(Settings.Default.setting_completed);
            Assert.Null(Settings.Default.api_key);
        }

        [Fact]
        public void ARepeatWithinFiveSecondsIsAnsweredFromTheCache()
        {
            // The two requests differ only in uuid. The second order added to table 2 in between
            // must not show, because the repeat gets the cached body and only message_uuid
            // changes.
            _till.OrderAt(2, ("101", 1m));
            var first = _till.Ask(Till.Request("get_table", args: new { table_id = "2" }, uuid: "first"));
            _till.OrderAt(2, ("102", 1m));

            var repeat = _till.Ask(Till.Request("get_table", args: new { table_id = "2" }, uuid: "repeat"));

            Assert.Equal("repeat", (string)repeat["message_uuid"]);
            Assert.Equal(first["body"].ToString(), repeat["body"].ToString());
            Assert.Single(repeat["body"]["orders"]);
        }

        [Fact]
        public void AChangedOrderTakesItsParkedParentLink()
        {
            var order = _till.OrderAt(1, ("101", 1m));
            // A locked order refuses the saved parent link, so the link stays parked until the
            // order is unlocked and an update arrives.
            order.Locked = true;
            ExternalDataHelper.SaveExternalDataToSplittedOrders(new ExternalDataHelper.ExternalData { MainOrderId = Guid.NewGuid() }, new[] { order });
            Assert.Null(_till.Host.TryGetOrderExternalDataByKey(order, MineNor.externalKeyData));
            order.Locked = false;

            // As the host notifies it; under Mono the constructor stops at WPF and shuts down, the handlers stay.
            new MineNor().OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Update));

            // The update event writes the parked MainOrderId link under externalKeyData.
            Assert.NotNull(_till.Host.TryGetOrderExternalDataByKey(order, MineNor.externalKeyData));
        }

        /// <summary>
        /// Each row gives method, version, raw args JSON, expected header code, and expected body
        /// error, or null to skip the error check. Rows: missing table_id gives 500, unknown table
        /// 404, unknown order 404, unparsable uuid 500, unsupported version 406.
        /// </summary>
        [Theory]
        [InlineData("get_table", "2.0", "{}", 500, "Не указан стол")]
        [InlineData("get_table", "2.0", "{\"table_id\":\"77\"}", 404, null)]
        [InlineData("freeze_order", "2.0", "{\"order_uuid\":\"00000000-0000-0000-0000-000000000001\"}", 404, "Заказ не найден")]
        [InlineData("freeze_order", "2.0", "{\"order_uuid\":\"not-a-guid\"}", 500, null)]
        [InlineData("get_table", "3.0", "{\"table_id\":\"1\"}", 406, "Некорректно указан номер версии")]
        public void RequestMistakesAreAnsweredWithTheirCode(string method, string version, string args, int code, string error)
        {
            // JObject.Parse sends the args exactly as written, the empty object included.
            var reply = _till.Ask(Till.Request(method, version, JObject.Parse(args)));

            Assert.Equal(code, (int)reply["headers"]["code"]);
            if (error != null)
                Assert.Equal(error, (string)reply["body"]["error"]);
        }

        [Fact]
        public void FiscalizeOrderIsRefusedForAClosedOrderAndAClosedCashSession()
        {
            // First case: the order is already paid and closed with a host payment type.
            var order = _till.OrderAt(1, ("101", 1m));
            _till.Host.AddPaymentItem(350m, null, _till.Host.PaymentTypes[1], order, null);
            _till.Host.PayOrder(order, true, null);
            var closedOrder = _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = order.Id.ToString() }, body: PaymentInfo(350m)));

            // Second case: a fresh order on table 2 while the cafe session is closed. This error
            // is a code name, not a message text.
            _till.Host.CafeSessionOpen = false;
            var closedSession = _till.Ask(Till.Request("fiscalize_order", args: new { order_uuid = _till.OrderAt(2, ("101", 1m)).Id.ToString() }, body: PaymentInfo(350m)));

            Assert.Equal("Заказ уже закрыт", (string)closedOrder["body"]["error"]);
            Assert.Equal("CashRegisterSessionIsClosed", (string)closedSession["body"]["error"]);
        }
    }
}

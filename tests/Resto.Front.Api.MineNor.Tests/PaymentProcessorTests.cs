/*
 * Calls YandexPaymentProcessor the way the host would, with a fresh Till for each test. The tests
 * cover adding a payment, deciding on silent payment, and releasing a waiting fast-food payment
 * through pay_order v1.
 */
using System;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.MineNor.Models;
using Xunit;

namespace Resto.Front.Api.MineNor.Tests
{
    public class PaymentProcessorTests
    {
        private readonly Till _till = new Till();
        private readonly YandexPaymentProcessor _processor = new YandexPaymentProcessor();

        /// <summary>
        /// Payment data whose custom data the test sets; it is null unless set.
        /// </summary>
        private sealed class PaymentData : IPaymentDataContext
        {
            public string CustomData;
            public string GetCustomData() => CustomData;
        }

        [Fact]
        public void AnAddedPaymentTakesTheOrdersWholeSum()
        {
            var order = _till.OrderAt(1, ("101", 1m), ("102", 1m));
            // The payment is added with 100, but OnPaymentAdded resizes it to the order's whole
            // 630 = 350 + 280.
            var item = _till.Host.AddPaymentItem(100m, null, MineNor.PaymentType, order, null);

            // As the host calls it when the cashier adds the payment.
            _processor.OnPaymentAdded(order, item, _till.Host.Users[0], _till.Host, null, null, new PaymentData());

            Assert.Equal(630m, item.Sum);
        }

        [Fact]
        public void SilentPaymentNeedsCustomData()
        {
            // Any custom data allows silent payment, and null custom data refuses it.
            Assert.True(_processor.CanPaySilently(10m, null, MineNor.PaymentType.Id, new PaymentData { CustomData = "Yandex" }));
            Assert.False(_processor.CanPaySilently(10m, null, MineNor.PaymentType.Id, new PaymentData()));
        }

        [Fact]
        public void APayOrderV1ForTheFastFoodOrderReleasesTheWaitingPayment()
        {
            var fastFood = _till.OrderAt(1, ("201", 1m));
            var other = _till.OrderAt(2, ("201", 1m));
            // What Pay sets before it waits.
            FastFood.CurrentOrder = fastFood;
            FastFood.Paid = false;
            try
            {
                // Paying another order must leave Paid false, since only pay_order for the current
                // fast-food order sets it. finally resets both statics for the other tests.
                _till.Ask(Till.Request("pay_order", "1", new { order_uuid = other.Id.ToString() }, new { success = true }));
                Assert.False(FastFood.Paid);

                _till.Ask(Till.Request("pay_order", "1", new { order_uuid = fastFood.Id.ToString() }, new { success = true }));
                Assert.True(FastFood.Paid);
            }
            finally
            {
                FastFood.CurrentOrder = null;
                FastFood.Paid = false;
            }
        }
    }
}

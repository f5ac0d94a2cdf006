/*
 * Holds payment details read from snake_case JSON. CheckOrder matches Amount against an order's
 * result sum minus its prepay and discount payments.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class FiscalNotificationPaymentInfo
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("payment_method_name")]
        public string PaymentMethodName { get; set; }

        [JsonProperty("payment_method_id")]
        public string PaymentMethodId { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }
    }
}

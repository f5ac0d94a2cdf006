using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    /// <summary>
    /// Запрос на фискализацию.
    /// </summary>
    public class FiscalizeRequest
    {
        /// <summary>
        /// Детали платежа.
        /// </summary>
        [JsonProperty("payment_info")]
        public PaymentInfo PaymentInfo { get; set; }
    }

    /// <summary>
    /// Детали платежа.
    /// </summary>
    public class PaymentInfo
    {
        /// <summary>
        /// Сумма платежа.
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Название метода оплаты.
        /// </summary>
        [JsonProperty("payment_method_name")]
        public string PaymentMethodName { get; set; }

        /// <summary>
        /// Идентификатор метода оплаты.
        /// </summary>
        [JsonProperty("payment_method_id")]
        public string PaymentMethodId { get; set; }

        /// <summary>
        /// Валюта платежа.
        /// </summary>
        [JsonProperty("currency")]
        public string Currency { get; set; }
    }

    /// <summary>
    /// Классификатор сумм фискализации.
    /// </summary>
    public class Classificator
    {
        /// <summary>
        /// Наименование кассы(заведения)
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// ИНН кассы(заведения).
        /// </summary>
        public string inn { get; set; }

        /// <summary>
        /// Сумма пробитых чеков по ИНН
        /// </summary>
        public decimal result_sum { get; set; }
    }
}

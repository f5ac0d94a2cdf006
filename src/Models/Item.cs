/*
 * One order line with title, quantity, prices, VAT and discount. The properties carry no
 * JsonProperty, so they serialize under their own names unless a resolver changes them.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class Item
    {
        public string id { get; set; }

        public string title { get; set; }

        public string type { get; set; }

        public decimal vat { get; set; }

        public decimal amount { get; set; }

        public string description { get; set; }

        public decimal quantity { get; set; }

        public decimal base_price { get; set; }

        public string thumb { get; set; }

        public decimal discount_val { get; set; }

        public decimal price { get; set; }

        public string inn { get; set; }
    }
}

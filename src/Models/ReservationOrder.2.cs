/*
 * An order inside a reservation. It has two id fields, order_uid and order_uuid, a waiter id as
 * text, and its dish items.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class ReservationOrder
    {
        [JsonProperty("order_uid")]
        public string Order_uid { get; set; }

        [JsonProperty("order_uuid")]
        public string Order_uuid { get; set; }

        [JsonProperty("waiter_id")]
        public string Waiter_id { get; set; }
        
        [JsonProperty("items")]
        public OrderItem[] Items { get; set; }
    }
}

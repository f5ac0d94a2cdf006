/*
 * A dish in a reservation order, given by number, an optional quantity and modifiers.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class OrderItem
    {
        /// <summary>
        /// Номер блюда
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Количество товара
        /// </summary>
        [JsonProperty("quantity")]
        public int? Quantity { get; set; }

        /// <summary>
        /// There is no default here, so the value stays null when the JSON omits it.
        /// </summary>
        [JsonProperty("modificators")]
        public Modificator[] Modificators { get; set; }
    }
}

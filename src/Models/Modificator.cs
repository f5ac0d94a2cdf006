/*
 * A modifier added to a dish, given by id and quantity.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class Modificator
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }
    }
}

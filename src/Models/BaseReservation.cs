/*
 * Fields shared by new and edited reservations. Type is nullable, so it may be absent.
 */
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Enums;

namespace Resto.Front.Api.MineNor.Models
{
    public class BaseReservation
    {
        [JsonProperty("type")]
        public ReservationType? Type { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }
}

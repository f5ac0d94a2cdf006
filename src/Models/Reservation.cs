/*
 * Data for a new reservation: date and time as separate fields, guest count, duration, waiter,
 * client, tables and initial orders. Every scalar is nullable, so an absent field reads as null.
 */
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Converters;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class Reservation : BaseReservation
    {
        [JsonProperty("date")]
        public DateTime? Date { get; set; }
    
        [JsonProperty("time")]
        public TimeSpan? Time { get; set; }
    
        [JsonProperty("server_time")]
        public DateTime? ServerTime { get; set; }
    
        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }
    
        [JsonProperty("duration")]
        public int? Duration { get; set; }
    
        [JsonProperty("waiter_id")]
        public Guid? WaiterId { get; set; }

        [JsonProperty("client")]
        public Client Client { get; set; }
    
        /// <summary>
        /// The empty-array defaults keep the lists non-null when the JSON omits them.
        /// </summary>
        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = Array.Empty<Guid>();
    
        [JsonProperty("orders")]
        public ReservationOrder[] Orders { get; set; } = Array.Empty<ReservationOrder>();
    }
}

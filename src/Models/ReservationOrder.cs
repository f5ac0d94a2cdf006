using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Converters;

namespace Resto.Front.Api.MineNor.Models
{
    /// <summary>
    /// All request wrappers use the "reservations" key. Create and status requests reuse
    /// Reservation, while update uses EditReservation.
    /// </summary>
    public class CreateBanquetRequest
    {
        [JsonProperty("reservations")]
        public List<Reservation> Reservations { get; set; }
    }

    public class CreateReservRequest
    {
        [JsonProperty("reservations")]
        public List<Reservation> Reservations { get; set; }
    }

    public class UpdateReservRequest
    {
        [JsonProperty("reservations")]
        public List<EditReservation> Reservations { get; set; }
    }

    public class GetReservStatusRequest
    {
        [JsonProperty("reservations")]
        public List<Reservation> Reservations { get; set; }
    }

    /// <summary>
    /// Every property is nullable, so absent JSON fields arrive as null. ValidateData decides which
    /// ones must be present.
    /// </summary>
    public class Reservation
    {
        [JsonProperty("reservation_id")] public Guid? ReservationId { get; set; }

        [JsonProperty("type")]
        public int? Type { get; set; }

        [JsonProperty("organization_id")]
        public Guid? OrganizationId { get; set; }

        [JsonProperty("client_id")]
        public Guid? ClientId { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// The date is sent as yyyy-MM-dd, and the time of day travels separately in "time".
        /// </summary>
        [JsonProperty("date")]
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? Date { get; set; }

        [JsonProperty("time")]
        public TimeSpan? Time { get; set; }
        
        [JsonProperty("table_id_list")]
        public List<Guid> TablesIds { get; set; }

        /// <summary>
        /// Legacy single-table alias over TablesIds. Reading gives the first table or null. Writing
        /// null empties the list, and writing a value replaces the list with that one table. If
        /// both keys arrive, the one read last decides.
        /// </summary>
        [Obsolete("Use TablesIds")]
        [JsonProperty("table_id")]
        public Guid? TableId
        {
            get => TablesIds == null ? (Guid?)null : (TablesIds.Count == 0 ? (Guid?)null : TablesIds[0]);
            set => TablesIds = value == null ? new List<Guid>() : new List<Guid> {value.GetValueOrDefault()};
        }

        /// <summary>
        /// server_time and server_created_at are read as UTC and held as local time.
        /// </summary>
        [JsonProperty("server_time")]
        [JsonConverter(typeof(UtcToLocalTimeConverter))]
        public DateTime? ServerTime { get; set; }

        [JsonProperty("server_created_at")]
        [JsonConverter(typeof(UtcToLocalTimeConverter))]
        public DateTime? ServerCreatedAt { get; set; }

        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }

        [JsonProperty("duration")]
        public int? Duration { get; set; }

        [JsonProperty("is_pos_notify")]
        public bool? IsPosNotify { get; set; }

        [JsonProperty("client_feel_1")]
        public string ClientFeel1 { get; set; }

        [JsonProperty("client_feel_2")]
        public string ClientFeel2 { get; set; }

        [JsonProperty("orders")]
        public List<ReservationOrder> Orders { get; set; }
    }

    public class EditReservation
    {
        /// <summary>
        /// Not nullable, so a missing reservation_id comes through as Guid.Empty.
        /// </summary>
        [JsonProperty("reservation_id")]
        public Guid ReservationId { get; set; }

        [JsonProperty("organization_id")]
        public Guid? OrganizationId { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("client_id")]
        public Guid? ClientId { get; set; }

        /// <summary>
        /// Unlike Reservation, there is no custom converter here, so Json.NET's default date
        /// parsing applies.
        /// </summary>
        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("time")]
        public TimeSpan? Time { get; set; }
        
        [JsonProperty("table_id_list")]
        public List<Guid> TablesIds { get; set; }

        /// <summary>
        /// Same alias behaviour as in Reservation: writing one table replaces the whole list, and
        /// writing null empties it.
        /// </summary>
        [Obsolete("Use TablesIds")]
        [JsonProperty("table_id")]
        public Guid? TableId
        {
            get => TablesIds == null ? (Guid?)null : (TablesIds.Count == 0 ? (Guid?)null : TablesIds[0]);
            set => TablesIds = value == null ? new List<Guid>() : new List<Guid> { value.GetValueOrDefault() };
        }

        [JsonProperty("server_time")]
        [JsonConverter(typeof(UtcToLocalTimeConverter))]
        public DateTime? ServerTime { get; set; }

        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }

        [JsonProperty("duration")]
        public int? Duration { get; set; }

        [JsonProperty("is_pos_notify")]
        public bool? IsPosNotify { get; set; }

        [JsonProperty("client_feel_1")]
        public string ClientFeel1 { get; set; }

        [JsonProperty("client_feel_2")]
        public string ClientFeel2 { get; set; }
    }

    /// <summary>
    /// ValidateData requires each present item to have a number and a quantity.
    /// </summary>
    public class ReservationOrder
    {
        [JsonProperty("order_uuid")]
        public Guid? OrderUuid { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; }
    }
}

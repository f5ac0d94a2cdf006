/*
 * Json.NET request shapes for reservation calls. Each request wraps its list under the
 * "reservations" key, and ReservationOrder maps one order entry to snake_case JSON names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Converters;

namespace Resto.Front.Api.MineNor.Models
{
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

    /// <summary>
    /// Updates carry EditReservation entries, while the other three requests carry Reservation.
    /// </summary>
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

    public class ReservationOrder
    {
        /// <summary>
        /// Nullable, so an entry whose order_uuid is absent or null yields null rather than
        /// Guid.Empty.
        /// </summary>
        [JsonProperty("order_uuid")]
        public Guid? OrderUuid { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("items")]
        public OrderItem[] Items { get; set; }
    }
}

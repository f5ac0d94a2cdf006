/*
 * Describes a reservation edit: the reservation Guid plus fields that may change. Nullable values
 * stand for fields that may be absent. Nested orders hold items that can be marked for deletion.
 * EditOrder groups items, and EditOrderItem names a dish by number with its quantity and
 * modifiers.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.MineNor.Converters;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class EditReservation : BaseReservation
    {
        [JsonProperty("reserve_id")]
        public Guid Id { get; set; }

        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("time")]
        public TimeSpan? Time { get; set; }

        /// <summary>
        /// Unlike in Reservation, ServerTime is not nullable, so a missing value reads as
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("server_time")]
        public DateTime ServerTime { get; set; }

        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }

        [JsonProperty("duration")]
        public int? Duration { get; set; }

        [JsonProperty("waiter_id")]
        public Guid? WaiterId { get; set; }

        /// <summary>
        /// Marked obsolete; Client carries its own Consent_pd field.
        /// </summary>
        [Obsolete]
        [JsonProperty("consent_pd")]
        public bool? ConsentPd { get; set; }

        [JsonProperty("client")]
        public Client Client { get; set; }

        /// <summary>
        /// The empty-array defaults keep the lists non-null when the JSON omits them.
        /// </summary>
        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = Array.Empty<Guid>();

        [JsonProperty("orders")]
        public EditOrder[] Orders { get; set; } = Array.Empty<EditOrder>();
    }

    public class EditOrder
    {
        [JsonProperty("items")]
        public EditOrderItem[] Items { get; set; }
    }

    public class EditOrderItem
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("delete")]
        public bool Delete { get; set; }

        /// <summary>
        /// Modificators has no default, so it stays null when omitted.
        /// </summary>
        [JsonProperty("modificators")]
        public Modificator[] Modificators { get; set; }
    }
}

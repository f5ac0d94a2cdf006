/*
 * Cancellation request. It names the reservation by Guid and gives a reason from the platform's
 * ReserveCancelReason enum, plus a free comment.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    internal class CancelReservationRequest
    {
        [JsonProperty("reserve_id")]
        public Guid ReserveId { get; set; }

        [JsonProperty("cancel_reason_code")]
        public ReserveCancelReason CancelReasonCode { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }
}

/*
 * Reservation query criteria: a date range, flags, and lists of statuses and tables.
 */
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Converters;
using Resto.Front.Api.MineNor.Enums;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class Filter
    {
        /// <summary>
        /// Both bounds go through UtcToLocalTimeConverter, so incoming UTC text becomes local time
        /// before it is used.
        /// </summary>
        [JsonProperty("dateFrom")]
        [JsonConverter(typeof(UtcToLocalTimeConverter))]
        public DateTime? DateFrom { get; set; }

        [JsonProperty("dateTo")]
        [JsonConverter(typeof(UtcToLocalTimeConverter))]
        public DateTime? DateTo { get; set; }

        [JsonProperty("fiscale")]
        public bool? Fiscale { get; set; }

        [JsonProperty("reserve")]
        public bool? Reserve { get; set; }

        /// <summary>
        /// The arrays default to empty, so a list the JSON omits is empty rather than null.
        /// </summary>
        [JsonProperty("status_code")]
        public ReservationFilterStatusCode[] StatusCode { get; set; } = Array.Empty<ReservationFilterStatusCode>();

        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = Array.Empty<Guid>();
    }
}

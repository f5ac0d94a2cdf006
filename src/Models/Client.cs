/*
 * Guest details attached to a reservation, with snake-case JSON names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api.MineNor.Converters;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class Client
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Birthday goes through the date-only converter. Its time of day is dropped, and input
        /// text must match yyyy-MM-dd.
        /// </summary>
        [JsonConverter(typeof(CustomDateTimeConverter))]
        [JsonProperty("birthday")]
        public DateTime? Birthday { get; set; }

        [JsonProperty("gender")]
        public Resto.Front.Api.Data.Brd.Gender? Gender { get; set; }

        [JsonProperty("consent_pd")]
        public bool? Consent_pd { get; set; }
    }
}

/*
 * Message headers: the API version under a hyphenated JSON name, plus method, result code, status,
 * an optional error and named string arguments.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.MineNor.Models
{
    public class Headers
    {
        [JsonProperty("X-API-Version")]
        public string XAPIVersion { get; set; }

        public string method { get; set; }
        
        public int code { get; set; }
        
        public string status { get; set; }
        
        public Error Error { get; set; }

        public Dictionary<string, string> args { get; set; }
    }
}

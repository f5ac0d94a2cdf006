/*
 * Top-level message: a method name, an integer timestamp and reservation data.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Models
{
    public class RootObject
    {
        [JsonProperty("method")]
        public string Method { get; set; }
    
        [JsonProperty("timestamp")]
        public int Timestamp { get; set; }
    
        [JsonProperty("data")]
        public Reservation Data { get; set; }
    }
}

/*
 * Reads and writes dates as date-only text such as 2023-03-24, with no time of day.
 */
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.MineNor.Converters
{
    public class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter()
        {
            base.DateTimeFormat = "yyyy-MM-dd";
        }
    }
}

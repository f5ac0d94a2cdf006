/*
 * Reads and writes Json.NET dates as plain year-month-day strings, with no time part.
 */
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.MineNor.Converters
{
    public class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }
}

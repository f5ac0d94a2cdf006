/*
 * Reservation reply whose status hides the base one with banquet statuses.
 */
using Resto.Front.Api.MineNor.Enums;

namespace Resto.Front.Api.MineNor.Models
{
    public class BanquetReservationResponse : ReservationResponse
    {
        public new BanquetStatusCode Status_code { get; set; }
    }
}

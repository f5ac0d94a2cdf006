/*
 * Reservation status codes whose Russian Description texts are returned by GetDescription.
 */
using System.ComponentModel;

namespace Resto.Front.Api.MineNor.Models
{
    public enum ReservStatusCode
    {
        [Description("Действует")]
        Active,
        [Description("Опаздывают")]
        Late,
        [Description("Проведен")]
        Completed,
        [Description("Снят")]
        Canceled
    }
}

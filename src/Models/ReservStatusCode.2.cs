/*
 * Reservation statuses with Russian texts for GetDescription. Banquets use BanquetStatusCode
 * instead, which adds Start.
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
        Canceled,
    }
}

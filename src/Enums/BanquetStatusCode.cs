/*
 * Banquet statuses, each labelled with a Russian text that GetDescription returns. Unlike
 * ReservStatusCode, this list adds Start.
 */
using System.ComponentModel;

namespace Resto.Front.Api.MineNor.Enums
{
    public enum BanquetStatusCode
    {
        [Description("Действует")]
        Active,
        [Description("Опаздывают")]
        Late,
        [Description("Начался")]
        Start,
        [Description("Проведен")]
        Completed,
        [Description("Снят")]
        Canceled,
    }
}

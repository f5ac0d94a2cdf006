using System.ComponentModel;

namespace Resto.Front.Api.MineNor.Enums
{
    /// <summary>
    /// Member order fixes the numbers, Reserve 0 and Banquet 1, so reordering changes them.
    /// </summary>
    public enum ReservationType
    {
        Reserve,
        Banquet,
    }

    public enum ReservationFilterStatusCode
    {
        Active,
        Late,
        Start,
        Canceled,
        Completed
    }

    /// <summary>
    /// Completed comes before Canceled here, unlike ReservationFilterStatusCode, so their numbers
    /// differ between the two enums.
    /// </summary>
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
        Canceled
    }
}

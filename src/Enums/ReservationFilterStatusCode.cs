/*
 * Filter statuses. Canceled is 3 here, while Completed is 3 in BanquetStatusCode.
 */
namespace Resto.Front.Api.MineNor.Enums
{
    public enum ReservationFilterStatusCode
    {
        Active = 0,
        Late,
        Start,
        Canceled,
        Completed,
    }
}

/*
 * Tells an ordinary table reservation apart from a banquet.
 */
namespace Resto.Front.Api.MineNor.Enums
{
    public enum ReservationType
    {
        Reserve,
        Banquet
    }
}

/*
 * Reservation kinds: an ordinary table reserve or a banquet.
 */
using System.ComponentModel;

namespace Resto.Front.Api.MineNor.Enums
{
    public enum ReservationType
    {
        Reserve,
        Banquet,
    }
}

/*
 * Static state shared across the process: the current order and whether it has been paid.
 */
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.MineNor.Models
{
    public static class FastFood
    {
        public static IOrder CurrentOrder { get; set; }

        public static bool Paid { get; set; } = false;
    }
}

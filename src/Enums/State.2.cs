/*
 * Order states, used as the status of Order.
 */
namespace Resto.Front.Api.MineNor.Enums
{
    public enum State
    {
        open,
        freeze,
        paid
    }
}

/*
 * Outbound order states; OrderConverter maps New to open, Bill to freeze and all others to paid.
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

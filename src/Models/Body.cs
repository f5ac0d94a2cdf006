/*
 * Reply body that carries only whether the request succeeded.
 */
namespace Resto.Front.Api.MineNor.Models
{
    public class Body
    {
        public bool success { get; set; }
    }
}

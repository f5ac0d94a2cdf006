/*
 * Envelope whose body can be any object, hiding the typed body of Request.
 */
namespace Resto.Front.Api.MineNor.Models
{
    public class Response : Request
    {
        public new object body { get; set; }
    }
}

/*
 * Message envelope: an id, a type, headers and a body holding the success flag.
 */
namespace Resto.Front.Api.MineNor.Models
{
    public class Request
    {
        public string message_uuid { get; set; }
        
        public string type { get; set; }
        
        public Headers headers { get; set; }

        public Body body { get; set; }
    }
}

/*
 * Entity for one front-end URL row, keyed by an integer Id.
 */
namespace SMSGatewayServer.Models
{
    public class FrontendsUrl
    {
        public int Id { get; set; }
        public string? Url { get; set; }
    }
}

/*
 * Entity for an SMS gateway: its address, login and modem type, and the SMS log rows linked to it,
 * a collection that starts empty.
 */
using UMS.Common.SMS;

namespace SMSGatewayServer.Models
{
    public class Gateway
    {
        public int Id { get; set; }
        public string? Url { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public ModemTypes ModemType { get; set; }

        public virtual ICollection<Smslog> Smslogs { get; set; } = new List<Smslog>();
    }
}

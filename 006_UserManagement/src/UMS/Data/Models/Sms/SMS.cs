/*
 * Data shapes for SMS traffic. SMS carries a message's sender, text, host details, times, status
 * and id as public fields, in the shape of the XML a modem posts. SMSGateway describes one
 * gateway's URL, login, host name and modem type.
 */
using UMS.Common.SMS;

namespace UMS.Data.Models.Sms
{
    /// <summary>
    /// The XML a modem posts (root element SMS).
    /// </summary>
    public class SMS
    {
        public string from;
        public string message;
        public string dns;
        public string ip;
        /// <summary>
        /// Nullable, so a time missing from the message stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? received;
        public DateTime? sent;
        public int status;
        public int id;
    }

    public class SMSGateway
    {
        public int ID { get; set; }
        public string URL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
        public ModemTypes ModemType { get; set; }
    }
}

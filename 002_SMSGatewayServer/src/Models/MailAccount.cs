/*
 * Entity for an outgoing mail account: a description, sender and recipient addresses, the SMTP
 * server, its login and port, and whether SSL is used.
 */
namespace SMSGatewayServer.Models
{
    public class MailAccount
    {
        public int Id { get; set; }
        public string? Description { get; set; }
        public string? MailAccountFrom { get; set; }
        public string? MailAccountTo { get; set; }
        public string? MailAccountMailServer { get; set; }
        public string? MailAccountUserName { get; set; }
        public string? MailAccountPassword { get; set; }
        public int PortNumber { get; set; }
        public bool UseSsl { get; set; }
    }
}

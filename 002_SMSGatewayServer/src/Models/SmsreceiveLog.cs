/*
 * Row of the SMSReceiveLog table: a message with its phone number, gateway and database
 * timestamps, a free-text Status and a ModemType.
 */
using System;

namespace SMSGatewayServer.Models
{
    public class SmsreceiveLog
    {
        public int Id { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Message { get; set; }
        public DateTime? ReceivedFromGateway { get; set; }
        public DateTime? WhenWritten2Db { get; set; }
        public string? Status { get; set; }
        public int ModemType { get; set; }
    }
}

/*
 * Row of the SMSLog table: a message for SendToPhone with an optional SMS id and Gateway link,
 * submission and send times, and int Status and ModemType codes.
 */
using System;

namespace SMSGatewayServer.Models
{
    public class Smslog
    {
        public int Id { get; set; }
        public int? GatewayId { get; set; }
        public int? SmsId { get; set; }
        public string? SendToPhone { get; set; }
        public string? Message { get; set; }
        public DateTime WhenSubmitted { get; set; }
        public DateTime? WhenSent { get; set; }
        public int Status { get; set; }
        public int ModemType { get; set; }

        public virtual Gateway? Gateway { get; set; }
    }
}

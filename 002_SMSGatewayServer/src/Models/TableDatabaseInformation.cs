/*
 * Settings row of Table_DatabaseInformation, keyed by Number. It holds the database version, a
 * login, log retention in days, a log-only switch, and the phone-number length and country code.
 */
namespace SMSGatewayServer.Models
{
    public class TableDatabaseInformation
    {
        public int Number { get; set; }
        public string? DatabaseVersion { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public int Days2KeepLogEntries { get; set; }
        public bool Write2SmslogOnly { get; set; }
        public int LocalNumberLength { get; set; }
        public int CountryCode { get; set; }
    }
}

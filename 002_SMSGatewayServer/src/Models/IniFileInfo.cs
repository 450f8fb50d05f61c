/*
 * Holds SQL Server connection settings: server, database, login, an encryption flag and a
 * Windows-authentication choice.
 */
namespace SMSGatewayServer.Models
{
    public class IniFileInfo
    {
        public string? SQLServer { get; set; }
        public string? Database { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public bool Encrypt { get; set; }
        public bool WindowsAuthRadioButton { get; set; }
    }
}

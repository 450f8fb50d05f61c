/*
 * Web-service settings row whose anonymous user name and password are never returned as null. Each
 * getter fills its empty backing field on first read and keeps that value.
 */
namespace SMSGatewayServer.Models
{
    public class WebServicesSetting
    {
        private string? anonymousPassword;
        private string? anonymousUserName;

        public int Id { get; set; }

        public string AnonymousUserName
        {
            get
            {
                if (anonymousUserName == null)
                {
                    anonymousUserName = "WebserviceUser";
                }
                return anonymousUserName;
            }
            set
            {
                anonymousUserName = value;
            }
        }

        public string AnonymousPassword
        {
            get
            {
                if (anonymousPassword == null)
                {
                    // Generates a password once, with MinimumLength 16 and MaximumLength 20. Later
                    // reads return the same value until the setter replaces it, and setting null
                    // makes the next read generate a new one.
                    anonymousPassword = Init.SMSGatewayServer.UserManagement.GeneratePassword(new UserManagement.PasswordOptions() { MinimumLength = 16, MaximumLength = 20 });
                }
                return anonymousPassword;
            }
            set
            {
                anonymousPassword = value;
            }
        }
    }
}

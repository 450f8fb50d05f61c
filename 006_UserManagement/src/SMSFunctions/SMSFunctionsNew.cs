/*
 * Talks to an SMS gateway with HTTP GET requests. CallGateway builds the cgi-bin request with the
 * escaped login, number and optional text, and returns the trimmed reply body. SendSMS2User and
 * GetSMSErrorCode parse that reply. Both require exactly two space-separated words, OK followed by
 * an integer, and throw otherwise. A single static HttpClient serves every instance and call.
 */
using UMS;
using UMS.Common.SMS;

namespace SMSFunctions
{
    /// <summary>
    /// Sends SMS through a gateway (modem/router) and reads their status, over the gateway's HTTP API:
    /// {url}/cgi-bin/sms_send?username=..&amp;password=..&amp;number=..&amp;text=.. answers "OK {ID}",
    /// {url}/cgi-bin/sms_status?username=..&amp;password=..&amp;number={ID} answers "OK {Status}" or "NO MESSAGE".
    /// Any other answer (ERROR, TIMEOUT, WRONG_NUMBER) is an error. The same for every modem type.
    /// </summary>
    public class SMSFunctionsNew
    {
        /// <summary>
        /// Shared by every instance and call, so connections are reused. A gateway that takes
        /// longer than 30 seconds to answer makes GetAsync throw TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public SMSFunctionsNew()
        {
        }

        public SMSFunctionsNew(string Server, string Database, string User, string Password, bool Encrypt, bool Flag)
        {
        }

        private static async Task<string> CallGateway(string URL, string Command, string UserName, string Password, string Number, string Text = null)
        {
            if (!URL.Contains("://"))
            {
                URL = "HTTP://" + URL;
            }
            // TrimEnd removes every trailing slash, so gw01/ and gw01 give the same request. A
            // null user name, password or number is sent as an empty value, never left out.
            string RequestUrl = $"{URL.TrimEnd('/')}/cgi-bin/{Command}?username={Uri.EscapeDataString(UserName ?? "")}&password={Uri.EscapeDataString(Password ?? "")}&number={Uri.EscapeDataString(Number ?? "")}";
            // Status requests pass no text, so their query string has no text parameter at all.
            if (Text != null)
            {
                RequestUrl += "&text=" + Uri.EscapeDataString(Text);
            }
            using HttpResponseMessage Response = await Client.GetAsync(RequestUrl);
            // A non-success HTTP status throws HttpRequestException before the body is read.
            Response.EnsureSuccessStatusCode();
            return (await Response.Content.ReadAsStringAsync()).Trim();
        }

        public async Task<string> SendSMS2User(SMSGateWaySolution Solution, ModemTypes ModemType, string PhoneNumber, string Message, string URL, string UserName, string Password, bool Flag)
        {
            // A null message is sent as empty text, so send requests always carry the text
            // parameter.
            string Answer = await CallGateway(URL, "sms_send", UserName, Password, PhoneNumber, Message ?? "");
            string[] Parts = Answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // For example, OK 17 yields 17. A bare OK, ERROR, or OK followed by a non-number
            // throws.
            if (Parts.Length != 2 || Parts[0] != "OK" || !int.TryParse(Parts[1], out int ID))
            {
                throw new Exception($"Could not send SMS to {PhoneNumber}. Gateway {URL} answered: {Answer}");
            }
            // The ID is returned as the parsed number, so a reply of OK 007 gives 7.
            return ID.ToString();
        }

        public async Task<SMSStatus> GetSMSErrorCode(SMSGateWaySolution Solution, ModemTypes ModemType, string SMS_ID, string URL, string UserName, string Password)
        {
            string Answer = await CallGateway(URL, "sms_status", UserName, Password, SMS_ID);
            // Tested before the split. NO MESSAGE is also two words and would otherwise fail the
            // OK test with a plain Exception instead of the coded UMSException.
            if (Answer == "NO MESSAGE")
            {
                throw new UMSException($"SMS with ID {SMS_ID} not found on gateway {URL}.", UMSExceptionCode.SMSMessageNotFound);
            }
            string[] Parts = Answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (Parts.Length != 2 || Parts[0] != "OK" || !int.TryParse(Parts[1], out int Status))
            {
                throw new Exception($"Could not get the status of SMS with ID {SMS_ID}. Gateway {URL} answered: {Answer}");
            }
            // The cast does not check the range, so OK 9 gives an SMSStatus value of 9 with no
            // named member.
            return (SMSStatus)Status;
        }
    }
}

// Stands in for the SMS gateway device (a GSM modem/router with an HTTP SMS API, e.g. a Teltonika router).
// Server mode (no arguments): GET /cgi-bin/sms_send?username=&password=&number=&text= -> "OK {ID}",
// GET /cgi-bin/sms_status?username=&password=&number={ID} -> "OK {Status}" (2 queued, 0 sent after SecondsUntilSent) or "NO MESSAGE".
// Modem mode (settings may follow as --Key value): "incoming {from} {message} [{minutes ago}]" or "status {ID} {status}" posts the SMS XML to {SiteUrl}/SMSServer/{Service}/IncomingSMS or /UpdateStatus.
using System.Collections.Concurrent;
using System.Net;
using System.Xml.Linq;

namespace SmsGateway
{
    public class Gateway
    {
        public const int Pending = 2;
        public const int Sent = 0;

        private record Message(string Number, string Text, DateTime Submitted);

        public static IConfiguration ReadSettings(string[] Args) => new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "SmsGateway.json"), true)
            .AddCommandLine(Args.SkipWhile(a => !a.StartsWith("--")).ToArray())
            .Build();

        public static WebApplication Start(IConfiguration Settings)
        {
            WebApplicationBuilder Builder = WebApplication.CreateSlimBuilder();
            // Listens only on the loopback address, so only this machine can reach it, whereas a
            // real router answers on its network address.
            Builder.WebHost.UseUrls($"http://127.0.0.1:{Settings["Port"]}");
            WebApplication App = Builder.Build();
            ConcurrentDictionary<int, Message> Messages = new();
            int LastID = 0;
            double SecondsUntilSent = Settings.GetValue<double>("SecondsUntilSent");

            bool LoggedIn(HttpRequest Request) => Request.Query["username"] == Settings["UserName"] && Request.Query["password"] == Settings["Password"];

            App.MapGet("/cgi-bin/sms_send", (HttpRequest Request) =>
            {
                if (!LoggedIn(Request)) return "ERROR";
                string Number = Request.Query["number"];
                if (string.IsNullOrEmpty(Number) || !Number.TrimStart('+').All(char.IsDigit)) return "WRONG_NUMBER";
                int ID = Interlocked.Increment(ref LastID);
                Messages[ID] = new Message(Number, Request.Query["text"], DateTime.Now);
                return $"OK {ID}";
            });
            App.MapGet("/cgi-bin/sms_status", (HttpRequest Request) =>
            {
                if (!LoggedIn(Request)) return "ERROR";
                if (!int.TryParse(Request.Query["number"], out int ID) || !Messages.TryGetValue(ID, out Message Message)) return "NO MESSAGE";
                // No SMS is ever transmitted: the status comes only from the time since
                // submission, so a message reads as sent once SecondsUntilSent has passed, and no
                // failure status is ever given.
                return $"OK {((DateTime.Now - Message.Submitted).TotalSeconds >= SecondsUntilSent ? Sent : Pending)}";
            });
            App.Start();
            return App;
        }

        public static string IncomingXml(string From, string Text, DateTime Received) =>
            new XElement("SMS", new XElement("from", From), new XElement("message", WebUtility.UrlEncode(Text)), new XElement("received", Received.ToString("s"))).ToString();

        public static string StatusXml(int ID, int Status, string Address) =>
            new XElement("SMS", new XElement("id", ID), new XElement("status", Status), new XElement("sent", DateTime.Now.ToString("s")),
                new XElement("dns", Address.Replace("127.0.0.1", "localhost")), new XElement("ip", Address)).ToString();

        public static async Task Main(string[] Args)
        {
            IConfiguration Settings = ReadSettings(Args);
            string[] Values = Args.TakeWhile(a => !a.StartsWith("--")).ToArray();
            if (Values.Length == 0)
            {
                await Start(Settings).WaitForShutdownAsync();
                return;
            }
            (string Action, string Xml) = Values[0] == "incoming"
                ? ("IncomingSMS", IncomingXml(Values[1], Values[2], DateTime.Now.AddMinutes(-(Values.Length > 3 ? double.Parse(Values[3]) : 0))))
                : ("UpdateStatus", StatusXml(int.Parse(Values[1]), int.Parse(Values[2]), $"127.0.0.1:{Settings["Port"]}"));
            using HttpClient Client = new HttpClient();
            HttpResponseMessage Response = await Client.PostAsync($"{Settings["SiteUrl"]}/SMSServer/{Settings["Service"]}/{Action}", new FormUrlEncodedContent(new Dictionary<string, string> { ["SMS"] = Xml }));
            Console.WriteLine($"{(int)Response.StatusCode} {await Response.Content.ReadAsStringAsync()}");
        }
    }
}

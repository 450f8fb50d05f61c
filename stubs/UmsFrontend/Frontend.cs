// Stands in for a front-end (UMS) server that the SMS Gateway Server forwards received SMS and status updates to.
// POST /SMSServer/SMSServices.asmx/CheckMobilePhoneNumberExists (form MobilePhoneNumber) answers <boolean>true|false</boolean> from Numbers in UmsFrontend.json;
// POST /SMSServer/{FoxBox|inLogicModem}.asmx/{IncomingSMS|UpdateStatus} (form SMS or XMLDATA) are recorded; GET /Received lists them as JSON.
using System.Collections.Concurrent;

namespace UmsFrontend
{
    public class Frontend
    {
        public record Received(string Path, string Field, string Value);

        public static WebApplication Start(IConfiguration Settings)
        {
            WebApplicationBuilder Builder = WebApplication.CreateSlimBuilder();
            Builder.WebHost.UseUrls($"http://127.0.0.1:{Settings["Port"]}");
            WebApplication App = Builder.Build();
            string[] Numbers = Settings.GetSection("Numbers").Get<string[]>() ?? [];
            ConcurrentQueue<Received> ReceivedList = new();

            App.MapPost("/SMSServer/SMSServices.asmx/CheckMobilePhoneNumberExists", async (HttpRequest Request) =>
            {
                string Number = (await Request.ReadFormAsync())["MobilePhoneNumber"];
                return Results.Content($"<?xml version=\"1.0\" encoding=\"utf-8\"?><boolean xmlns=\"http://tempuri.org/\">{(Numbers.Contains(Number) ? "true" : "false")}</boolean>", "text/xml");
            });
            foreach (string Route in new[] { "FoxBox.asmx/IncomingSMS", "inLogicModem.asmx/IncomingSMS", "FoxBox.asmx/UpdateStatus", "inLogicModem.asmx/UpdateStatus" })
            {
                App.MapPost("/SMSServer/" + Route, async (HttpRequest Request) =>
                {
                    // Each form field of a request is queued as its own Received entry with the
                    // request path, whatever its name. The answer is an empty 200, and nothing is
                    // checked or parsed.
                    foreach (var Field in await Request.ReadFormAsync())
                    {
                        ReceivedList.Enqueue(new Received(Request.Path, Field.Key, Field.Value));
                    }
                    return Results.Ok();
                });
            }
            App.MapGet("/Received", () => ReceivedList.ToArray());
            App.Start();
            return App;
        }

        public static async Task Main(string[] Args)
        {
            IConfiguration Settings = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "UmsFrontend.json"), true)
                .AddCommandLine(Args)
                .Build();
            await Start(Settings).WaitForShutdownAsync();
        }
    }
}

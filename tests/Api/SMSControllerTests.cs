using System.Net;
using System.Net.Http.Json;

namespace Tests;

public class SMSControllerTests(ApiFixture Api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// The response body is the new SMSLog ID as text. The tests use it to look up the row.
    /// </summary>
    private async Task<int> SendSMS(string Phone, string Message)
    {
        HttpResponseMessage Response = await Api.Post("api/SMS/SendSMS", "Username", Api.UserName, "Password", Api.Password, "MobilePhone", Phone, "Message", Message);
        Assert.Equal(HttpStatusCode.OK, Response.StatusCode);
        return int.Parse(await Response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the recorded form values posted to Path on one front-end, which for these routes is
    /// the posted XML. The list also holds entries left by earlier tests in the class.
    /// </summary>
    private async Task<string[]> Received(int Frontend, string Path) =>
        (await Api.Client.GetFromJsonAsync<UmsFrontend.Frontend.Received[]>(Api.Frontends[Frontend].Urls.First() + "/Received")).Where(r => r.Path == Path).Select(r => r.Value).ToArray();

    [Fact]
    public async Task SendSMS_LogsAndSendsThroughTheGatewaysInTurn()
    {
        object[] First = await Api.Row("Select Gateway_ID, SMS_ID, WhenSent From SMSLog Where ID = @p0", await SendSMS("4512345678", "A1 first"));
        object[] Second = await Api.Row("Select Gateway_ID, SMS_ID, WhenSent From SMSLog Where ID = @p0", await SendSMS("4512345678", "A1 second"));

        // With two gateways, two sends in a row landing on different ones shows the server rotates
        // between them.
        Assert.NotEqual(First[0], Second[0]);
        foreach (object[] Row in new[] { First, Second })
        {
            Assert.IsType<DateTime>(Row[2]);
            // Maps Gateway_ID 1 or 2 to Gateways[0] or Gateways[1] and its user/pass. It then asks
            // that gateway, under SMS_ID, whether it holds the message.
            Assert.Equal("OK 0", await Api.Client.GetStringAsync($"{Api.Gateways[(int)Row[0] - 1].Urls.First()}/cgi-bin/sms_status?username=user{Row[0]}&password=pass{Row[0]}&number={Row[1]}"));
        }
        // The second wrong password is the real one with its case flipped ("Ab1x" becomes "AB1X",
        // and an all-upper one is lowered). This makes a case-insensitive password check fail the
        // test.
        foreach (string WrongPassword in new[] { "wrong", Api.Password.ToUpperInvariant() == Api.Password ? Api.Password.ToLowerInvariant() : Api.Password.ToUpperInvariant() })
        {
            HttpResponseMessage WrongLogin = await Api.Post("api/SMS/SendSMS", "Username", Api.UserName, "Password", WrongPassword, "MobilePhone", "4512345678", "Message", "x");
            Assert.Equal(HttpStatusCode.BadRequest, WrongLogin.StatusCode);
            Assert.Equal("Username or password is not correct.", await WrongLogin.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task GetSMSErrorCode_ReturnsTheStoredStatus()
    {
        int ID = await SendSMS("4512345678", "A2");

        HttpResponseMessage Response = await Api.Post("api/SMS/GetSMSErrorCode", "Username", Api.UserName, "Password", Api.Password, "ID", ID.ToString());
        HttpResponseMessage Unknown = await Api.Post("api/SMS/GetSMSErrorCode", "Username", Api.UserName, "Password", Api.Password, "ID", "999999");

        // No UpdateStatus has arrived for this message, so the status read back is the stored -1.
        // An ID with no SMSLog row gives 404 instead of a status.
        Assert.Equal("-1", await Response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, Unknown.StatusCode);
    }

    [Fact]
    public async Task IncomingSMS_IsLoggedAndForwardedToTheFrontendThatKnowsTheNumber()
    {
        // The "&" checks that the text survives XML and form encoding and is stored unchanged.
        string Xml = SmsGateway.Gateway.IncomingXml("4522222222", "A3 known & sound", DateTime.Now);

        await Api.Post("SMSServer/inLogicModem.asmx/IncomingSMS", "SMS", Xml);

        Assert.Equal("A3 known & sound", (await Api.Row("Select Message From SMSReceiveLog Where PhoneNumber = '4522222222'"))[0]);
        // Only Frontends[1] lists 4522222222, so only it may receive the message.
        Assert.DoesNotContain(Xml, await Received(0, "/SMSServer/inLogicModem.asmx/IncomingSMS"));
        Assert.Contains(Xml, await Received(1, "/SMSServer/inLogicModem.asmx/IncomingSMS"));
    }

    [Fact]
    public async Task IncomingSMS_FromAnUnknownNumber_GoesToTheFirstFrontend()
    {
        // 4533333333 is in neither front-end's Numbers, so routing has to fall back to
        // Frontends[0].
        string Xml = SmsGateway.Gateway.IncomingXml("4533333333", "A3 unknown", DateTime.Now);

        await Api.Post("SMSServer/inLogicModem.asmx/IncomingSMS", "SMS", Xml);

        Assert.Contains(Xml, await Received(0, "/SMSServer/inLogicModem.asmx/IncomingSMS"));
        Assert.DoesNotContain(Xml, await Received(1, "/SMSServer/inLogicModem.asmx/IncomingSMS"));
    }

    [Fact]
    public async Task IncomingSMS_TooOldOrNotNumeric_IsOnlyLogged()
    {
        // The first message is two hours old and is posted on the FoxBox route. The assertion
        // below expects that route to be logged with ModemType 0. The second message has a sender
        // that is a name rather than digits.
        await Api.Post("SMSServer/FoxBox.asmx/IncomingSMS", "SMS", SmsGateway.Gateway.IncomingXml("4544444444", "A3 old", DateTime.Now.AddHours(-2)));
        await Api.Post("SMSServer/inLogicModem.asmx/IncomingSMS", "SMS", SmsGateway.Gateway.IncomingXml("Operator", "A3 name", DateTime.Now));

        Assert.Equal(new object[] { "Incoming message is too old", "A3 old", 0 }, await Api.Row("Select Status, Message, ModemType From SMSReceiveLog Where PhoneNumber = '4544444444'"));
        Assert.Equal("Number not numeric", (await Api.Row("Select Status From SMSReceiveLog Where PhoneNumber = 'Operator'"))[0]);
        // Both messages must be missing from both front-ends. The texts are searched with "+" in
        // place of the space.
        Assert.DoesNotContain((await Received(0, "/SMSServer/inLogicModem.asmx/IncomingSMS")).Concat(await Received(1, "/SMSServer/inLogicModem.asmx/IncomingSMS")), Xml => Xml.Contains("A3+old") || Xml.Contains("A3+name"));
    }

    [Fact]
    public async Task UpdateStatus_UpdatesSMSLogAndTellsEveryFrontend()
    {
        int ID = await SendSMS("4512345678", "A4");
        object[] Sent = await Api.Row("Select Gateway_ID, SMS_ID From SMSLog Where ID = @p0", ID);
        // The gateway's address without the scheme goes into StatusXml together with SMS_ID, which
        // is the gateway's own id and not SMSLog.ID.
        string Address = Api.Gateways[(int)Sent[0] - 1].Urls.First().Replace("http://", "");

        await Api.Post("SMSServer/inLogicModem.asmx/UpdateStatus", "SMS", SmsGateway.Gateway.StatusXml((int)Sent[1], 0, Address));

        Assert.Equal(0, (await Api.Row("Select Status From SMSLog Where ID = @p0", ID))[0]);
        for (int i = 0; i < 2; i++)
        {
            // The forwarded XML must carry the SMSLog ID (not SMS_ID) and status 0. Both
            // front-ends must receive it, not only the one that knows the number.
            Assert.Contains(await Received(i, "/SMSServer/inLogicModem.asmx/UpdateStatus"), Xml => Xml.Contains($"<id>{ID}</id>") && Xml.Contains("<status>0</status>"));
        }
    }
}

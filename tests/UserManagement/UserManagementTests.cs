/*
 * Checks UserManagement members that need no database: password length, writing and reading back
 * the INI file, SMS XML parsing and serializing, error logging into the mail body and the log
 * file, and the SQL date-string format.
 */
using UMS.Data.Models.Sms;
using UserManagement;
using UM = UserManagement.UserManagement;

namespace Tests;

public class UserManagementTests
{
    private static string NewFolder()
    {
        string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        return Folder;
    }

    [Fact]
    public void GeneratePasswordGivesTheAskedLength()
    {
        Assert.InRange(new UM().GeneratePassword(new PasswordOptions { MinimumLength = 16, MaximumLength = 20 }).Length, 16, 20);
    }

    [Fact]
    public void WriteIniFileIsReadBack()
    {
        string Folder = NewFolder() + "\\";
        // The '=' and the quote could break a key=value line or a connection string, and the
        // read-back must return them unchanged.
        new UM { PathToIniFile = Folder }.WriteIniFile("127.0.0.1,1433", "SMSGatewayServer", "sa", "p=w'd", true);
        UM Reader = new() { PathToIniFile = Folder };
        Reader.UserManagementINIFile();
        Assert.Equal(("127.0.0.1,1433", "SMSGatewayServer", "sa", "p=w'd", true),
            (Reader.StudentsServer, Reader.StudentsServerDataBaseName, Reader.StudentsServerUser, Reader.StudentsServerPassword, Reader.SQLConnectionEncryption));
    }

    [Fact]
    public void ModemSMSXmlRoundTrips()
    {
        UM UserManagement = new();
        // The XML text "Hi &amp;amp; bye" parses to "Hi &amp; bye", which ConvertXML2String turns
        // into "Hi & bye". The second pass serializes First, parses it again and must give the
        // same values.
        string Posted = "<?xml version=\"1.0\"?><SMS><from>4512345678</from><message>Hi &amp;amp; bye</message><received>2024-05-01T10:20:30</received><dns>gw.local</dns><ip>10.0.0.5</ip><status>2</status><id>17</id></SMS>";
        SMS First = (SMS)UserManagement.ConvertToClass(Posted, new SMS());
        SMS Again = (SMS)UserManagement.ConvertToClass(UserManagement.ConvertObjectToXmlString(First), new SMS());
        foreach (SMS Sms in new[] { First, Again })
        {
            Assert.Equal(("4512345678", "gw.local", "10.0.0.5", 2, 17, new DateTime(2024, 5, 1, 10, 20, 30)), (Sms.from, Sms.dns, Sms.ip, Sms.status, Sms.id, Sms.received!.Value));
            Assert.Equal("Hi & bye", UserManagement.ConvertXML2String(Sms.message));
        }
    }

    [Fact]
    public void ErrorEntryReachesMailBodyAndLogFile()
    {
        UM UserManagement = new() { Path = NewFolder() + "/", UseLogFile = true };
        // The third argument marks the entry as an error. Only such entries reach
        // GlobalProgramErrorMailBody, while both entries go to the log file under Path.
        UserManagement.Write2LogFile("(Run) Error", "disk full", true);
        UserManagement.Write2LogFile("(Run) Fine");
        Assert.Contains("(Run) Error disk full", UserManagement.GlobalProgramErrorMailBody);
        Assert.DoesNotContain("Fine", UserManagement.GlobalProgramErrorMailBody);
        Assert.Contains("(Run) Fine", File.ReadAllText(UserManagement.Path + UserManagement.ScriptName + ".log"));
    }

    [Fact]
    public void SQL105DateFormat()
    {
        // The format is day, month, four-digit year, then 24-hour time, so 7 March 2024 08:09:05
        // becomes 07-03-2024 08:09:05.
        Assert.Equal("07-03-2024 08:09:05", new UM().ConvertDateToSQL105String(new DateTime(2024, 3, 7, 8, 9, 5)));
    }
}

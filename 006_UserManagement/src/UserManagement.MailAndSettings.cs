/*
 * Sends HTML mail through either SMTP or Microsoft Graph, and reads two service settings from SQL
 * Server. The string overload cleans up the body and subject, then hands a MailMessage to the
 * MailMessage overload. That overload looks up the account in MailAccounts by ID and picks Graph
 * or SmtpClient from the account's UseGraph flag. On a send failure, each path either rethrows
 * (ThrowError) or logs to the log file or the event log, depending on UseLogFile.
 * Check4RunOnServer and GetSLISettings read through the shared SQLDBConnection, which must already
 * be open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using Graph.API;
using Microsoft.Data.SqlClient;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Microsoft.Win32;
using UMS.Common;
using Utilities;
using Message = Microsoft.Graph.Models.Message;
using Attachment = Microsoft.Graph.Models.Attachment;

namespace UserManagement;

public partial class UserManagement
{
    /// <summary>
    /// Returns without sending when the body, the recipient or the sender is blank. Otherwise it
    /// turns line breaks into HTML breaks and sends the mail as HTML.
    /// </summary>
    public async Task SendMailAsync(int MailID, string FromUser, string ToUser, string MessageSubject, string MessageBody, bool ThrowError)
    {
        if (string.IsNullOrWhiteSpace(MessageBody) || string.IsNullOrWhiteSpace(ToUser) || string.IsNullOrWhiteSpace(FromUser))
            return;

        // The three tag-plus-newline replacements run before the bare newline replacement so that
        // a break already marked by a tag is not doubled. For example, with "\r\n" newlines,
        // "a<br>\r\nb" becomes "a<br>b" rather than "a<br><br>b".
        MessageBody = MessageBody.Replace("<br>" + Environment.NewLine, "<br>");
        MessageBody = MessageBody.Replace("<br />" + Environment.NewLine, "<br>");
        MessageBody = MessageBody.Replace("</br>" + Environment.NewLine, "<br>");
        MessageBody = MessageBody.Replace(Environment.NewLine, "<br>");
        // A null subject becomes empty, and every CR and LF is removed so the subject stays on one
        // line.
        MessageSubject = (MessageSubject ?? "").Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "").Replace(Environment.NewLine, "");

        var Email = new MailMessage(FromUser, ToUser, MessageSubject, MessageBody);
        Email.IsBodyHtml = true;

        await SendMailAsync(Email, MailID, ThrowError);
    }

    public async Task SendMailAsync(MailMessage Email, int MailID, bool ThrowError)
    {
        // First throws InvalidOperationException when no account has this ID. The call sits
        // outside the try, so ThrowError=false does not suppress that error.
        var MailAccount = MailAccounts.First(x => x.ID == MailID);

        // The Graph path does its own error handling, so this method returns straight after it.
        if (MailAccount.UseGraph)
        {
            await SendMailAsyncGraph(Email, MailAccount, ThrowError);
            return;
        }

        using var SMTPClient = new SmtpClient();
        try
        {
            SMTPClient.Port = MailAccount.PortNumber;
            SMTPClient.EnableSsl = MailAccount.UseSSL;
            // Credentials, host, port and SSL all come from the selected account; the using
            // declaration disposes the client after success or failure.
            SMTPClient.Credentials = new NetworkCredential(MailAccount.MailServerUserName, MailAccount.MailServerPassword);
            SMTPClient.Host = MailAccount.MailServer;
            SMTPClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            await SMTPClient.SendMailAsync(Email);
        }
        catch (Exception ex)
        {
            // With ThrowError set, `throw;` rethrows and keeps the original stack. Otherwise only
            // the message is logged, plus the inner message when it differs from the outer one.
            if (ThrowError) throw;

            if (UseLogFile)
                await Write2LogFileAsync($"({GetActualAsyncMethodName()}) Error", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "" : ""), false);
            else
                objEventLog.WriteEntry($"({GetActualAsyncMethodName()}) {ScriptName} Error{Environment.NewLine}{ex.Message}{(ex.InnerException != null ? ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "" : "")}", EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Reuses the account fields for Graph: the user name is the client ID, the password the client
    /// secret and the server the tenant ID. Only the To recipients, subject, HTML body and linked
    /// resources are copied from the MailMessage, and SaveToSentItems is false.
    /// </summary>
    private async Task SendMailAsyncGraph(MailMessage Email, MailAccount MailAccount, bool ThrowError)
    {
        var graph = new Users(new GraphClient(new ConnectionSettings()
        {
            ClientId = MailAccount.MailServerUserName,
            ClientSecret = MailAccount.MailServerPassword,
            TenantId = MailAccount.MailServer
        }).graphClient);

        var request = new SendMailPostRequestBody()
        {
            Message = new Message()
            {
                Subject = Email.Subject,
                Body = new ItemBody()
                {
                    ContentType = BodyType.Html,
                    Content = Email.Body
                },
                ToRecipients = new List<Recipient>()
            },
            SaveToSentItems = false
        };

        // Loop through all recipients from our MailMessage and add them to the ToRecipients collection
        foreach (var item in Email.To)
        {
            request.Message.ToRecipients.Add(new Recipient()
            {
                EmailAddress = new EmailAddress()
                {
                    Address = item.Address
                }
            });
        }

        // Loop through all attachments in the body, as these are actually the embedded images
        foreach (var View in Email.AlternateViews)
        {
            // Each linked resource of every alternate view becomes an inline file attachment named
            // and identified by its ContentId, so that "cid:" references in the HTML body can
            // resolve.
            foreach (var Resource in View.LinkedResources)
            {
                var attachment = new FileAttachment()
                {
                    OdataType = "#microsoft.graph.fileAttachment",
                    Name = Resource.ContentId,
                    ContentId = Resource.ContentId,
                    IsInline = true,
                };
                using (var memoryStream = new MemoryStream())
                {
                    // CopyTo reads from the stream's current position to the end, so a stream that
                    // was already read yields fewer bytes.
                    Resource.ContentStream.CopyTo(memoryStream);
                    attachment.ContentBytes = memoryStream.ToArray();
                }
                // The attachment list is created only when at least one linked resource exists; a
                // message without them is sent with Attachments left null.
                request.Message.Attachments = request.Message.Attachments ?? new List<Attachment>();
                request.Message.Attachments.Add(attachment);
            }
        }


        try
        {
            // The message is sent from the account's MailAccountFrom mailbox; Email.From is not
            // used on this path.
            await graph.SendMail(MailAccount.MailAccountFrom, request);
        }
        catch (Exception ex)
        {
            if (ThrowError) throw;

            if (UseLogFile)
                await Write2LogFileAsync($"({GetActualAsyncMethodName()}) Error", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "" : ""), false);
            else
                objEventLog.WriteEntry($"({GetActualAsyncMethodName()}) {ScriptName} Error{Environment.NewLine}{ex.Message}{(ex.InnerException != null ? ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "" : "")}", EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Returns true when the local computer appears in the service's semicolon-separated
    /// RunOnServer value, matched case-insensitively as the bare name or as name.domain. For
    /// example, "app01;app02.corp.local" with machine APP02 in domain corp.local matches the second
    /// entry. On any miss it logs and sets SaveToSQLLog to false.
    /// </summary>
    public async Task<bool> Check4RunOnServer(string ServiceName)
    {
        var FoundInDB = false;

        var MachineName = "";
        var Domain = "";

        //Get windows information.
        using var Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, Domain FROM Win32_ComputerSystem");
        using var ComputerInfos = Searcher.Get();
        // If WMI returned more than one instance, the values from the last one would be used.
        foreach (ManagementObject computerInfo in ComputerInfos)
        {
            MachineName = computerInfo["Name"].ToString().ToLower();
            Domain = computerInfo["Domain"].ToString().ToLower();
            computerInfo.Dispose();
        }

        var SQLCommand = new SqlCommand("Select RunOnServer from Services Where (Name = @ServiceName)", SQLDBConnection) { CommandTimeout = CommandTimeOut };
        SQLCommand.Parameters.AddWithValue("@ServiceName", ServiceName ?? "");
        var SQLReader = await SQLCommand.ExecuteReaderAsync();

        if (!SQLReader.HasRows)
        {
            SQLReader.Close();
            await Write2LogFileAsync("No server setting found in database for this server.", "", false);
            SaveToSQLLog = false;
            return false;
        }

        // Only the first row is read when several services share the name.
        SQLReader.Read();

        // RemoveEmptyEntries drops the empty pieces left by trailing or doubled semicolons, so
        // "a;;b;" gives two entries. An empty value gives none and the method returns false.
        var ServerInfo = SQLReader["RunOnServer"].ToString().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

        SQLReader.Close();

        foreach (var item in ServerInfo)
        {
            if (item.Equals(MachineName, StringComparison.OrdinalIgnoreCase) || item.Equals(MachineName + "." + Domain, StringComparison.OrdinalIgnoreCase))
            {
                FoundInDB = true;
                break;
            }
        }

        if (!FoundInDB)
        {
            await Write2LogFileAsync("No server setting found in database for this server.", "", false);
            SaveToSQLLog = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns (UseSLI, SLI_Employee_And_Student_Account) from the first row; each flag is true
    /// only when its value is "yes" in any letter case. Throws when the table has no rows.
    /// </summary>
    public async Task<(bool, bool)> GetSLISettings()
    {
        var UseSLI = false;
        var SLI_Employee_And_Student_Account = false;
        var SQLCommand = new SqlCommand("Select Distinct UseSLI, SLI_Employee_And_Student_Account From Table_DatabaseInformation", SQLDBConnection);
        var SQLReader = await SQLCommand.ExecuteReaderAsync();

        if (!SQLReader.HasRows)
        {
            SQLReader.Close();
            throw new Exception("No SLI information");
        }

        SQLReader.Read();

        if (SQLReader["UseSLI"].ToString().Equals("yes", StringComparison.OrdinalIgnoreCase))
            UseSLI = true;
        if (SQLReader["SLI_Employee_And_Student_Account"].ToString().Equals("yes", StringComparison.OrdinalIgnoreCase))
            SLI_Employee_And_Student_Account = true;


        SQLReader.Close();

        return (UseSLI, SLI_Employee_And_Student_Account);
    }
}

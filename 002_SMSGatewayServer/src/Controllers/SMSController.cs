/*
 * Relays SMS traffic between configured modem gateways and a list of frontend servers. For
 * outgoing messages, SendSMS checks shared credentials and writes a log row to get an ID. It then
 * picks the next gateway round-robin through the shared Init.GatewayCounter, sends, and stores the
 * gateway's reply in that row. Incoming messages arrive on fixed per-modem routes; they are parsed
 * from XML, filtered by sender and age, logged, and offered to every frontend in parallel, falling
 * back to the first frontend that answered when none claims the number. Status reports are matched
 * to a gateway by host name or IP, recorded in the log and posted to each frontend in turn, and
 * all outbound HTTP goes through MakeHttpClientCall.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using UMS;
using UMS.Common;
using SMSFunctions;
using UMS.Data.Models.Sms;
using UMS.Data;
using UMS.Common.SMS;

namespace SMSGatewayServer.Controllers
{
    /// <summary>
    /// The template yields paths such as api/SMS/SendSMS; actions whose route attribute starts with
    /// a slash ignore this prefix and answer on their fixed .asmx paths instead.
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class SMSController : ControllerBase
    {
        /// <summary>
        /// Sends one request with a new HttpClient whose timeout defaults to 30 seconds and returns
        /// the response body as a string; a failed or non-2xx call surfaces as an exception, so
        /// callers that must carry on catch it themselves.
        /// </summary>
        private static async Task<string> MakeHttpClientCall(HttpRequestMessage Request, int TimeOutSecond = 30)
        {

            using HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeOutSecond) };
            // Declared outside the try so the catch and finally blocks can still reach the
            // response, for example to read an error body.
            HttpResponseMessage response = null;
            try
            {
                response = await httpClient.SendAsync(Request);

                // A non-success status throws HttpRequestException here while response is already
                // set, so the catch below can add the server's body to the message.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException ex)
            {
                // When SendAsync itself failed, for example a refused connection or timeout,
                // response is still null and the exception is rethrown unchanged.
                if (response != null && response.Content != null)
                {
                    string ResultResponse = await response.Content.ReadAsStringAsync();
                    // The wrapper carries the calling method name, the original message, the
                    // server's body and the absolute URL, and keeps the original exception as the
                    // inner exception.
                    throw new Exception("(" + Init.SMSGatewayServer.UserManagement.GetActualAsyncMethodName() + ") Error" + Environment.NewLine + ex.Message + Environment.NewLine + ResultResponse + Environment.NewLine + "URL = " + Request.RequestUri.AbsoluteUri, ex);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Runs on every path, including after the body was read inside the catch.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Form-posted send request; on success the body is the new log row ID as text, which
        /// GetSMSErrorCode accepts later.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<string>> SendSMS([FromForm] string Username, [FromForm] string Password, [FromForm] string MobilePhone, [FromForm] string Message)
        {
            // Built once so the success and failure event log entries share the same number and
            // message text.
            string LogText = "SMS Gateway server" + Environment.NewLine + "Send to number : " + MobilePhone + Environment.NewLine + "Message : " + Message;
            // The user name match ignores case, while the password must match exactly, character
            // by character.
            if (!Username.Equals(Init.WebServiceUserName, StringComparison.OrdinalIgnoreCase) || !Password.Equals(Init.WebServicePassword, StringComparison.Ordinal))
            {
                Init.ObjEventLog.WriteEntry("Username or password is not correct.", System.Diagnostics.EventLogEntryType.Warning);
                return BadRequest("Username or password is not correct.");
            }
            // In log-only mode no gateway is needed; otherwise an empty gateway list gives 404
            // before anything is written to the log.
            if (!Init.Write2SMSLogOnly && Init.Gateways.Count == 0)
            {
                Init.ObjEventLog.WriteEntry("No gateways configured.", System.Diagnostics.EventLogEntryType.Warning);
                return NotFound("No gateways configured.");
            }
            int DBID;
            try
            {
                // The log row is written before any sending, so its ID exists even if the gateway
                // call fails. The modem type comes from the first gateway, or InLogicModem when
                // the list is empty, which can only happen in log-only mode.
                DBID = await Init.SMSGatewayServer.WriteSMS2Log(Init.Gateways.FirstOrDefault()?.ModemType ?? UMS.Common.SMS.ModemTypes.InLogicModem, MobilePhone, Message, UMS.Common.SMS.SMSType.Send);
            }
            catch (Exception ex)
            {
                // string.Join with one exception argument yields that exception's ToString(), i.e.
                // its type, message, stack trace and inner exceptions.
                Init.ObjEventLog.WriteEntry("Could not write to SQL. Error = " + ex.Message + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
                return BadRequest(string.Join(Environment.NewLine, ex));
            }

            if (!Init.Write2SMSLogOnly)
            {
                SMSFunctionsNew SMSFunctions = new SMSFunctionsNew();
                // Round-robin: the shared counter is read, advanced, wrapped at the list size and
                // stored back before sending. With 3 gateways, a stored 2 becomes 3, equals Count,
                // resets to 0, so gateway 0 is used and 0 is stored.
                int GatewayCounter = Init.GatewayCounter;
                GatewayCounter++;
                if (GatewayCounter == Init.Gateways.Count)
                {
                    GatewayCounter = 0;
                }
                Init.GatewayCounter = GatewayCounter;
                try
                {
                    // Output is the gateway's reply text, which UpdateSMS2Log stores against the
                    // row created above.
                    string Output = await SMSFunctions.SendSMS2User(UMS.Common.SMS.SMSGateWaySolution.WebClient, Init.Gateways[GatewayCounter].ModemType, MobilePhone, Message, Init.Gateways[GatewayCounter].URL, Init.Gateways[GatewayCounter].UserName, Init.Gateways[GatewayCounter].Password, true);

                    Init.ObjEventLog.WriteEntry("Send SMS" + Environment.NewLine + "Gateway = " + Init.Gateways[GatewayCounter].URL + Environment.NewLine + LogText, System.Diagnostics.EventLogEntryType.Information);
                    // The SMS has already gone out at this point, so a failed log update is only
                    // written to the event log and the caller still receives the ID.
                    try
                    {
                        await Init.SMSGatewayServer.UpdateSMS2Log(Init.Gateways[GatewayCounter].ModemType, Init.Gateways[GatewayCounter].ID, DBID, Output, DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Init.ObjEventLog.WriteEntry("Could not write to SQL (UpdateSMS2Log). Error = " + ex.Message + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
                    }

                    return DBID.ToString();
                }
                catch (Exception ex)
                {
                    // The log row from the first step stays in place; the caller gets 400 with the
                    // full exception text.
                    Init.ObjEventLog.WriteEntry("Could not send SMS" + Environment.NewLine + "Gateway = " + Init.Gateways[GatewayCounter].URL + Environment.NewLine + "Error = " + ex.Message + Environment.NewLine + LogText + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
                    return BadRequest(string.Join(Environment.NewLine, ex));
                }
            }
            else
            {
                return DBID.ToString();
            }
        }

        /// <summary>
        /// Same credential check as SendSMS, then returns the stored status for a log row ID as
        /// text.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<string>> GetSMSErrorCode([FromForm] string Username, [FromForm] string Password, [FromForm] string ID)
        {
            if (!Username.Equals(Init.WebServiceUserName, StringComparison.OrdinalIgnoreCase) || !Password.Equals(Init.WebServicePassword, StringComparison.Ordinal))
            {
                Init.ObjEventLog.WriteEntry("Username or password is not correct.", System.Diagnostics.EventLogEntryType.Warning);
                return BadRequest("Username or password is not correct.");
            }
            try
            {
                // A non-numeric ID makes Convert.ToInt64 throw FormatException, which the general
                // catch turns into 400.
                return (await Init.SMSGatewayServer.GetSMSLogStatus(Convert.ToInt64(ID))).ToString();
            }
            catch (UMSException ex)
            {
                // Only RecordNotFound is written to the event log; any UMSException gives 404 with
                // its message.
                if (ex.ExceptionCode == UMSExceptionCode.RecordNotFound)
                {
                    Init.ObjEventLog.WriteEntry(ex.Message + "\r\n" + "ID = " + ID, System.Diagnostics.EventLogEntryType.Warning);
                }
                return NotFound(ex.Message);
            }
            catch (Exception ex)
            {
                Init.ObjEventLog.WriteEntry(string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
                return BadRequest(string.Join(Environment.NewLine, ex));
            }
        }

        /// <summary>
        /// The fixed path matches what FoxBox devices post to; the modem type comes from the route,
        /// not from the payload.
        /// </summary>
        [HttpPost("/SMSServer/FoxBox.asmx/IncomingSMS")]
        public async Task<ActionResult> IncomingSMSFoxBox([FromForm] string SMS)
        {
            return await IncomingSMS(SMS, UMS.Common.SMS.ModemTypes.FoxBox);
        }
        [HttpPost("/SMSServer/inLogicModem.asmx/IncomingSMS")]
        public async Task<ActionResult> IncomingSMSInLogicModem([FromForm] string SMS)
        {
            return await IncomingSMS(SMS, UMS.Common.SMS.ModemTypes.InLogicModem);
        }

        /// <summary>
        /// Variant that binds the raw string from the request body and assumes InLogicModem.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> IncomingSMS([FromBody] string SMS)
        {
            return await IncomingSMS(SMS, UMS.Common.SMS.ModemTypes.InLogicModem);
        }

        /// <summary>
        /// Every return path gives 200 OK; parse and forwarding problems are only written to the
        /// event log, so the posting device never sees an error.
        /// </summary>
        private async Task<ActionResult> IncomingSMS(string SMS, UMS.Common.SMS.ModemTypes ModemType)
        {
            // Keeps the raw post so the error entry can show it when parsing fails.
            string OrgMessageXML = SMS;
            UMS.Data.Models.Sms.SMS? NewSMS = null;
            try
            {
                // An empty post is acknowledged without any logging.
                if (String.IsNullOrEmpty(SMS))
                {
                    return Ok();
                }

                // Maps the XML payload onto the SMS model, then decodes the message field from its
                // XML-escaped form.
                NewSMS = (UMS.Data.Models.Sms.SMS)Init.SMSGatewayServer.UserManagement.ConvertToClass(SMS, new UMS.Data.Models.Sms.SMS());
                NewSMS.message = Init.SMSGatewayServer.UserManagement.ConvertXML2String(NewSMS.message);
                // Messages containing this marker text are acknowledged and dropped without
                // logging or forwarding.
                if (NewSMS.message.Contains("timesettings_loop_back_msg", StringComparison.OrdinalIgnoreCase))
                {
                    return Ok();
                }


            }
            catch (Exception ex)
            {
                // Execution continues into the next block instead of returning.
                Init.ObjEventLog.WriteEntry("Error reading data stream." + Environment.NewLine + OrgMessageXML + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
            }

            try
            {
                // Re-serialises the parsed object so later log entries show the normalised XML
                // rather than the raw post.
                OrgMessageXML = Init.SMSGatewayServer.UserManagement.ConvertObjectToXmlString(NewSMS);
                // Messages with no sender, no text or no real received time are dropped without
                // any log entry.
                if (!String.IsNullOrEmpty(NewSMS.from) && !String.IsNullOrEmpty(NewSMS.message))
                {
                    if (NewSMS.received.HasValue && NewSMS.received != DateTime.MinValue)
                    {
                        // Only messages received within the last hour, compared against local
                        // time, are forwarded. At 14:00 a message stamped 13:30 passes, while one
                        // stamped 12:59 takes the too-old branch.
                        if (NewSMS.received > DateTime.Now.AddHours(-1))
                        {
                            // A non-numeric sender, such as an alphanumeric sender ID, is stored
                            // in the receive log with a reason but not forwarded.
                            if (!Init.SMSGatewayServer.UserManagement.IsNumeric(NewSMS.from))
                            {
                                Init.ObjEventLog.WriteEntry("Error = Number not numeric" + Environment.NewLine + "Timestamp : " + NewSMS.received.ToString() + Environment.NewLine + "Message : " + Environment.NewLine + OrgMessageXML, System.Diagnostics.EventLogEntryType.Error);

                                // The text is URL-decoded before it is stored.
                                await Init.SMSGatewayServer.Write2SMSReceiveLog(ModemType, NewSMS.from, HttpUtility.UrlDecode(NewSMS.message), "Number not numeric", NewSMS.received.Value);

                                return Ok();
                            }
                            Init.ObjEventLog.WriteEntry("Sender number : " + NewSMS.from + Environment.NewLine + "Timestamp : " + NewSMS.received.ToString() + Environment.NewLine + "Message : " + NewSMS.message, System.Diagnostics.EventLogEntryType.Information);

                            //Now you would like to write the SMS to SQL so the UMS server can save on its own time. 
                            await Init.SMSGatewayServer.Write2SMSReceiveLog(ModemType, NewSMS.from, HttpUtility.UrlDecode(NewSMS.message), "", NewSMS.received.Value);

                            // The receive log row is written first, so the message is kept even if
                            // forwarding fails. Frontends get the original raw payload, not the
                            // re-serialised XML.
                            await What2Do(NewSMS.from, SMS, ModemType);
                        }
                        else
                        {
                            //Too old, just skip it.
                            Init.ObjEventLog.WriteEntry("Incoming message is too old" + Environment.NewLine + "Timestamp : " + NewSMS.received.ToString() + Environment.NewLine + "Message : " + Environment.NewLine + OrgMessageXML, System.Diagnostics.EventLogEntryType.Information);
                            // Too-old messages are still recorded in the receive log with a
                            // reason, but are not forwarded.
                            await Init.SMSGatewayServer.Write2SMSReceiveLog(ModemType, NewSMS.from, HttpUtility.UrlDecode(NewSMS.message), "Incoming message is too old", NewSMS.received.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from the steps above, forwarding included, ends here and the request
                // still returns 200.
                Init.ObjEventLog.WriteEntry("Erro sending SMS." + Environment.NewLine + OrgMessageXML + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
            }

            return Ok();
        }

        /// <summary>
        /// Offers an incoming message to all frontends at once and merges their results. If no
        /// frontend recognises the number, it posts the message to the first frontend that answered
        /// the lookup.
        /// </summary>
        private static async Task What2Do(string PhoneNumber, string PostMessage, UMS.Common.SMS.ModemTypes ModemType)
        {
            bool Result = false;
            string FirstFoundUrlThatWorks = "";
            bool OneFound = false;
            List<Task> TaskList = new List<Task>();
            foreach (string Frontend in Init.FrontEnds)
            {
                if (!String.IsNullOrWhiteSpace(Frontend))
                {
                    // StartNew with an async lambda returns Task<Task<PostResult>>. The outer task
                    // ends once the lambda hands back its inner task, hence the cast and the
                    // double Result below.
                    var task = Task.Factory.StartNew(async () => { return await PostToServerIncomingAsync(Frontend, PhoneNumber, PostMessage, ModemType); });
                    TaskList.Add(task);
                }
            }
            // The first non-empty URL in frontend list order is kept. OneFound and Result become
            // true if any frontend reports them and are never set back to false.
            await Task.Factory.ContinueWhenAll(TaskList.ToArray(), completedTasks =>
            {
                foreach (Task<Task<PostResult>> task in completedTasks.Cast<Task<Task<PostResult>>>())
                {
                    // task.Result is the inner task, and its Result blocks until that frontend's
                    // calls finish. If the inner task faulted, reading it throws, and the empty
                    // catch makes that frontend contribute nothing.
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        try
                        {
                            if (task != null)
                            {
                                if (task.Result != null)
                                {
                                    if (task?.Result?.Result != null)
                                    {
                                        if (String.IsNullOrEmpty(FirstFoundUrlThatWorks) && !String.IsNullOrEmpty(task?.Result?.Result?.FirstFoundUrlThatWorks))
                                        {
                                            FirstFoundUrlThatWorks = task?.Result?.Result?.FirstFoundUrlThatWorks;
                                        }
                                        if (task?.Result?.Result?.OneFound == true)
                                        {
                                            OneFound = task?.Result?.Result?.OneFound == true;
                                        }
                                        if (task?.Result?.Result?.Result == true)
                                        {
                                            Result = task?.Result?.Result?.Result == true;
                                        }

                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
            });
            // Fallback case: at least one frontend answered the lookup, but none recognised the
            // number. If no frontend answered at all, the URL stays empty and the message is not
            // forwarded anywhere.
            if (!Result && !String.IsNullOrWhiteSpace(FirstFoundUrlThatWorks) && !OneFound)
            {
                //Result is false and all servers are down, therefor status it not sent. 
                //Nothing else can be done other than try to send it to one of them. 
                HttpRequestMessage Request = new HttpRequestMessage { Method = HttpMethod.Post };
                // Only FoxBox and InLogicModem map to a path here.
                switch (ModemType)
                {
                    case UMS.Common.SMS.ModemTypes.FoxBox:
                        Request.RequestUri = new Uri(FirstFoundUrlThatWorks + "/SMSServer/FoxBox.asmx/IncomingSMS");
                        break;
                    case UMS.Common.SMS.ModemTypes.InLogicModem:
                        Request.RequestUri = new Uri(FirstFoundUrlThatWorks + "/SMSServer/inLogicModem.asmx/IncomingSMS");
                        break;
                }

                Init.ObjEventLog.WriteEntry("Could not find an UMS Server to send to. Sending to first frontend URL in database.\r\nSending SMS to URL = " + FirstFoundUrlThatWorks + "\r\nMessage = \r\n" + PostMessage, System.Diagnostics.EventLogEntryType.Information);
                // The form field is named XMLDATA for GSMFacilityTestTool and SMS for every other
                // modem type.
                List<KeyValuePair<string, string>> postValues = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair <string, string>(ModemType == UMS.Common.SMS.ModemTypes.GSMFacilityTestTool ? "XMLDATA" : "SMS", PostMessage)
                };
                FormUrlEncodedContent FormContent = new FormUrlEncodedContent(postValues);
                Request.Content = FormContent;
                Request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                // An exception here propagates to IncomingSMS, which only logs it.
                await MakeHttpClientCall(Request);
            }
        }

        /// <summary>
        /// Outcome for one frontend. Result means the frontend knows the number, OneFound means the
        /// message was delivered to it, and FirstFoundUrlThatWorks holds its URL once the lookup
        /// call succeeded.
        /// </summary>
        public class PostResult
        {
            public bool OneFound = false;
            public bool Result = false;
            public string FirstFoundUrlThatWorks = "";
        }

        /// <summary>
        /// Two steps against one frontend: ask whether it knows the number, then forward the
        /// message only if it does. Any failure is logged with the URL and rethrown, so What2Do
        /// treats that frontend as not answering.
        /// </summary>
        private static async Task<PostResult> PostToServerIncomingAsync(string URL, string PhoneNumber, string PostMessage, UMS.Common.SMS.ModemTypes ModemType)
        {
            PostResult PostResult = new PostResult();
            try
            {

                HttpRequestMessage Request = new HttpRequestMessage() { Method = HttpMethod.Post };
                Request.RequestUri = new Uri(URL + "/SMSServer/SMSServices.asmx/CheckMobilePhoneNumberExists");
                List<KeyValuePair<string, string>> postValues = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair <string, string>("MobilePhoneNumber", PhoneNumber)
                    };

                FormUrlEncodedContent FormContent = new FormUrlEncodedContent(postValues);
                Request.Content = FormContent;
                Request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // The reply must be XML whose root element's first child is a text node holding
                // true or false. Convert.ToBoolean ignores case and throws FormatException on any
                // other text.
                string Result = await MakeHttpClientCall(Request);
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                try
                {
                    doc.LoadXml(Result);
                }
                catch (Exception)
                {
                    Init.ObjEventLog.WriteEntry("Error converting XML from CheckMobilePhoneNumberExists call" + "\r\n" + Result, System.Diagnostics.EventLogEntryType.Error);
                    throw;
                }
                PostResult.Result = Convert.ToBoolean(doc.DocumentElement.ChildNodes[0].Value!);
                // Set whenever the lookup returned parseable XML, whether the answer was true or
                // false; What2Do uses it as the fallback target.
                if (String.IsNullOrWhiteSpace(PostResult.FirstFoundUrlThatWorks))
                {
                    PostResult.FirstFoundUrlThatWorks = URL;
                }
                if (PostResult.Result)
                {
                    //It is exitsing on this UMS installation
                    Request = new HttpRequestMessage { Method = HttpMethod.Post };
                    switch (ModemType)
                    {
                        case UMS.Common.SMS.ModemTypes.FoxBox:
                            Request.RequestUri = new Uri(URL + "/SMSServer/FoxBox.asmx/IncomingSMS");
                            break;
                        case UMS.Common.SMS.ModemTypes.InLogicModem:
                            Request.RequestUri = new Uri(URL + "/SMSServer/inLogicModem.asmx/IncomingSMS");
                            break;
                    }

                    Init.ObjEventLog.WriteEntry("Sending SMS to URL = " + URL + "\r\nMessage = \r\n" + PostMessage, System.Diagnostics.EventLogEntryType.Information);
                    postValues = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair <string, string>(ModemType == UMS.Common.SMS.ModemTypes.GSMFacilityTestTool ? "XMLDATA" : "SMS", PostMessage)
                    };
                    FormContent = new FormUrlEncodedContent(postValues);
                    Request.Content = FormContent;
                    Request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    await MakeHttpClientCall(Request);

                    // Set only after the forward succeeded; if the forward throws, the rethrow
                    // below discards the whole result, including the URL.
                    PostResult.OneFound = true;
                }
                return PostResult;
            }
            catch (Exception ex)
            {
                Init.ObjEventLog.WriteEntry($"Error with website - {URL}{Environment.NewLine}{string.Join(Environment.NewLine, ex)}", System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// These actions return a plain Task, so the device gets an empty 200 response; failures
        /// are only logged.
        /// </summary>
        [HttpPost("/SMSServer/FoxBox.asmx/UpdateStatus")]
        public async Task UpdateStatusFoxBox([FromForm] string SMS)
        {
            await UpdateStatus(SMS, UMS.Common.SMS.ModemTypes.FoxBox);

        }
        [HttpPost("/SMSServer/inLogicModem.asmx/UpdateStatus")]
        public async Task UpdateStatusinLogicModem([FromForm] string SMS)
        {
            await UpdateStatus(SMS, UMS.Common.SMS.ModemTypes.InLogicModem);
        }

        [HttpPost]
        public async Task UpdateStatus([FromBody] string SMS)
        {
            await UpdateStatus(SMS, UMS.Common.SMS.ModemTypes.InLogicModem);
        }

        /// <summary>
        /// Parses a status report, records it against the matching gateway, then posts the updated
        /// record to each frontend in turn.
        /// </summary>
        private static async Task UpdateStatus(string SMS, UMS.Common.SMS.ModemTypes ModemType)
        {

            string OrgMessageXML = SMS;

            try
            {
                if (String.IsNullOrWhiteSpace(SMS))
                {
                    return;
                }
                UMS.Data.Models.Sms.SMS NewSMS = (UMS.Data.Models.Sms.SMS)Init.SMSGatewayServer.UserManagement.ConvertToClass(SMS, new UMS.Data.Models.Sms.SMS());
                // Matches HostName against the report's DNS name ignoring case, or against its IP
                // exactly. Reports from an unknown host are ignored without any log entry.
                SMSGateway Gateway = Init.Gateways.FirstOrDefault(x => x.HostName.Equals(NewSMS.dns, StringComparison.OrdinalIgnoreCase) || x.HostName == NewSMS.ip);
                if (Gateway == null)
                {
                    return;
                }
                // A Sent report records the sent time, using the current local time when the
                // report carries none. Any other status only stores its code.
                if (NewSMS.status == (int)UMS.Common.SMS.SMSStatus.Sent)
                {
                    //Sent
                    DateTime SentTime = NewSMS.sent ?? DateTime.Now;
                    // The value returned by the log update replaces NewSMS.id, so the XML sent to
                    // frontends carries that ID.
                    NewSMS.id = await Init.SMSGatewayServer.UpdateSMSLog_Success(NewSMS.id, SentTime, Gateway.ID);
                }
                else
                {
                    NewSMS.id = await Init.SMSGatewayServer.UpdateSMS2LogStatus(NewSMS.id, NewSMS.status, Gateway.ID);
                }

                OrgMessageXML = Init.SMSGatewayServer.UserManagement.ConvertObjectToXmlString(NewSMS);
                Init.ObjEventLog.WriteEntry("Sending SMS update status to all frontends\r\nMessage = \r\n" + OrgMessageXML, System.Diagnostics.EventLogEntryType.Information);
                // Frontends are called one after another; a failure is logged and the loop moves
                // on to the next frontend.
                foreach (string Frontend in Init.FrontEnds)
                {
                    try
                    {
                        HttpRequestMessage Request = new HttpRequestMessage { Method = HttpMethod.Post };
                        switch (ModemType)
                        {
                            case UMS.Common.SMS.ModemTypes.FoxBox:
                                Request.RequestUri = new Uri(Frontend + "/SMSServer/FoxBox.asmx/UpdateStatus");
                                break;
                            case UMS.Common.SMS.ModemTypes.InLogicModem:
                                Request.RequestUri = new Uri(Frontend + "/SMSServer/inLogicModem.asmx/UpdateStatus");
                                break;
                        }

                        List<KeyValuePair<string, string>> postValues = new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair <string, string>("SMS", OrgMessageXML)
                        };
                        FormUrlEncodedContent FormContent = new FormUrlEncodedContent(postValues);
                        Request.Content = FormContent;
                        Request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                        await MakeHttpClientCall(Request);
                    }
                    catch (Exception ex)
                    {
                        Init.ObjEventLog.WriteEntry($"Error sending sms update status to URL = {Frontend}\r\n{OrgMessageXML}\r\n{string.Join(Environment.NewLine, ex)}", System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse or log-update failures land here, and then nothing is posted to the
                // frontends.
                Init.ObjEventLog.WriteEntry("Error reading data stream." + Environment.NewLine + OrgMessageXML + Environment.NewLine + string.Join(Environment.NewLine, ex), System.Diagnostics.EventLogEntryType.Error);
            }

        }
    }
}

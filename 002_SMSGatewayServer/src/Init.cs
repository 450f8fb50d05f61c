/*
 * Loads the SMS gateway server's shared settings at startup and holds them in public static fields
 * that other code reads. Start initializes SMSGatewayServer with the application's base folder and
 * marks the database as connected. It then loads the gateway list, the front-end URLs, the
 * anonymous web service login and the Write2SMSLogOnly flag over that object's SQL connection. Any
 * exception on that path sets DBConnected back to false, keeps the message in ErrorMessage and
 * writes an Error entry to the Application event log instead of passing the exception on.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using UMS.Data.Models.Sms;

namespace SMSGatewayServer
{
    public static class Init
    {
        /// <summary>
        /// Its SQLDBConnection carries every query in Start and FrontEndUrls, so those reads work
        /// only after its Init has succeeded.
        /// </summary>
        public static SMSGatewayServerDLL.SMSGatewayServer SMSGatewayServer = new SMSGatewayServerDLL.SMSGatewayServer();
        public static EventLog ObjEventLog = new EventLog("Application", ".", "SMSGatewayServer");
        public static List<SMSGateway> Gateways = new List<SMSGateway>();
        public static List<string> FrontEnds = new List<string>();
        /// <summary>
        /// GatewaysSettings resets this to 0 each time it replaces Gateways.
        /// </summary>
        public static int GatewayCounter = 0;
        public static bool Write2SMSLogOnly = false;
        public static string WebServiceUserName = "";
        public static string WebServicePassword = "";
        public static bool DBConnected = false;
        public static string ErrorMessage = "";

        public static async Task Start()
        {
            try
            {
                await SMSGatewayServer.Init(AppDomain.CurrentDomain.BaseDirectory);
                // Set before the reads below, so a failure in any of them still ends with
                // DBConnected false through the catch block.
                DBConnected = true;
                ErrorMessage = "";
                GatewaysSettings();
                FrontEndUrls();

                // Top(1) ordered by ID reads the row with the lowest ID. When the table is empty,
                // both credentials keep their previous values, which start as empty strings.
                SqlCommand SQLCmd = new SqlCommand("Select Top(1) AnonymousUserName, AnonymousPassword From WebServicesSettings Order By ID", SMSGatewayServer.SQLDBConnection);
                using (SqlDataReader myReader = await SQLCmd.ExecuteReaderAsync())
                {
                    if (myReader.Read())
                    {
                        WebServiceUserName = myReader["AnonymousUserName"].ToString()!;
                        WebServicePassword = myReader["AnonymousPassword"].ToString()!;
                    }
                }

                SQLCmd = new SqlCommand("Select Write2SMSLogOnly From Table_DatabaseInformation", SMSGatewayServer.SQLDBConnection);
                // When no row exists, ExecuteScalarAsync returns null, which Convert.ToBoolean
                // turns into false.
                Write2SMSLogOnly = Convert.ToBoolean(await SQLCmd.ExecuteScalarAsync());
            }
            catch (Exception ex)
            {
                DBConnected = false;
                ErrorMessage = ex.Message;
                ObjEventLog.WriteEntry("Can not connect to SQL server, Reason:" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
            }
        }

        public static void GatewaysSettings()
        {
            Gateways = SMSGatewayServer.GetGateways();
            GatewayCounter = 0;
        }

        public static void FrontEndUrls()
        {
            // The URLs are collected in a local list, and FrontEnds is assigned only after every
            // row has been read, so the field never holds a partly filled list.
            List<string> Urls = new List<string>();
            SqlCommand SQLCmd = new SqlCommand("Select URL From FrontendsURL Order By ID", SMSGatewayServer.SQLDBConnection);
            using (SqlDataReader myReader = SQLCmd.ExecuteReader())
            {
                while (myReader.Read())
                {
                    Urls.Add(myReader["URL"].ToString()!);
                }
            }
            FrontEnds = Urls;
        }
    }
}

namespace UMS.Common.SMS
{
    /// <summary>
    /// Stored as int in Gateways, SMSLog and SMSReceiveLog (column default 1).
    /// </summary>
    public enum ModemTypes
    {
        FoxBox = 0,
        InLogicModem = 1,
        GSMFacilityTestTool = 2,
        Teltonika = 3,
        Huawei = 4
    }

    /// <summary>
    /// The Status a new SMSLog row is written with.
    /// </summary>
    public static class SMSType
    {
        public const int Send = -1;
    }

    /// <summary>
    /// SMSLog.Status: 0 sent; -1, 2, 3 and 4 are polled again by the SMS server.
    /// </summary>
    public enum SMSStatus
    {
        Sent = 0,
        Failed = 1,
        Submitted = -1,
        Queued = 2,
        Sending = 3,
        Retrying = 4,
        SMSLogNotUpdated = -2
    }

    public enum SMSGateWaySolution
    {
        WebClient,
        SMSGatewaySoftwareCom
    }
}

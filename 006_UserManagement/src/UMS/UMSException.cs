namespace UMS
{
    public class UMSException(string message, UMSExceptionCode code) : Exception(message)
    {
        public UMSExceptionCode ExceptionCode { get; } = code;
    }

    /// <summary>
    /// IDNotFoundInDatabase and RecordNotFound are one case under two names.
    /// </summary>
    public enum UMSExceptionCode
    {
        RecordNotFound,
        IDNotFoundInDatabase = RecordNotFound,
        SMSMessageNotFound
    }
}

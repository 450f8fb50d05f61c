namespace UMS.Data.Models.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// The local offset from UTC as +hh:mm or -hh:mm (for SWITCHOFFSET).
        /// </summary>
        public static string GetTimeZoneOffsetAsString()
        {
            TimeSpan Offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return (Offset < TimeSpan.Zero ? "-" : "+") + Offset.ToString(@"hh\:mm");
        }
    }
}

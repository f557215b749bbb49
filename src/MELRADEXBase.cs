using System;

namespace MELRADEXStdBaseLib
{
    /// <summary>
    /// The common layer of MELRADEX applications: its log, and the values and kinds of event that
    /// the libraries share.
    /// </summary>
    public class MELRADEXBase
    {
        public enum EventSeverity
        {
            _SEV_ERROR
        }

        public enum EventCategory
        {
            _CAT_FAILURE
        }

        /// <summary>
        /// The date that a database stores as zero.
        /// </summary>
        public static readonly DateTime DBDateZero = new DateTime(1900, 1, 1);

        public MELRADEXLog cMELRADEXLog { get; }

        public MELRADEXBase(string logFilePath)
        {
            cMELRADEXLog = new MELRADEXLog(logFilePath);
        }
    }
}

/*
 * Carries an error number, severity, category, details and the common-layer instance alongside the
 * usual message and inner exception. The constructor passes the message and inner exception to the
 * Exception base, so Message returns the given text unchanged. The tests rely on this when they
 * compare it with the joined numbered messages.
 */
using System;

namespace MELRADEXStdBaseLib
{
    /// <summary>
    /// An error reported through the common layer, with its number, severity and category.
    /// </summary>
    public class MELRADEXException : Exception
    {
        public MELRADEXBase MELRADEX { get; }
        public int Number { get; }
        public MELRADEXBase.EventSeverity Severity { get; }
        public MELRADEXBase.EventCategory Category { get; }
        public string Details { get; }

        public MELRADEXException(MELRADEXBase melradex,
                                 Exception innerException,
                                 int number,
                                 string message,
                                 MELRADEXBase.EventSeverity severity,
                                 MELRADEXBase.EventCategory category,
                                 string details)
            : base(message, innerException)
        {
            MELRADEX = melradex;
            Number = number;
            Severity = severity;
            Category = category;
            Details = details;
        }
    }
}

using System;
using System.IO;

namespace MELRADEXStdBaseLib
{
    /// <summary>
    /// The common layer's log: messages appended to one file.
    /// </summary>
    public class MELRADEXLog
    {
        private readonly string logFilePath;

        public MELRADEXLog(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        /// <summary>
        /// True while the log has a file to write to.
        /// </summary>
        public bool LogIsActive
        {
            get { return !string.IsNullOrEmpty(logFilePath); }
        }

        /// <summary>
        /// Appends the message, with the local time before it when timeStamp is true and a line
        /// end after it when newLine is true.
        /// </summary>
        public void InsertMsg(string message, bool timeStamp, bool newLine)
        {
            string text = message;
            if (timeStamp)
            {
                text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text;
            }
            if (newLine)
            {
                text += Environment.NewLine;
            }
            File.AppendAllText(logFilePath, text);
        }
    }
}

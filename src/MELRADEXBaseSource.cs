using System.Collections.Generic;
using MELRADEXStdBaseLib;

namespace IxdeDor
{
    /// <summary>
    /// Where this library reaches the common layer, and its numbered messages.
    /// </summary>
    public static class MELRADEXBaseSource
    {
        /// <summary>
        /// The common layer; null until a caller sets it up.
        /// </summary>
        public static MELRADEXBase cMELRADEX;

        public static bool IsMELRADEXCommonInitialized
        {
            get { return cMELRADEX != null; }
        }

        // Messages are read in a row, so each one ends where the next one starts.
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 6874, "The certificate was created and added to the store, " },
            { 6875, "but its private key cannot be read. " },
            { 6876, "Check that the key container exists and that this account may read it." }
        };

        public static string MELRADEX_Msg(int number)
        {
            string message;
            return messages.TryGetValue(number, out message) ? message : "Message " + number + " is not defined. ";
        }
    }
}

/*
 * Carries one log entry's fields for the details panel and cleans up the message text each time it
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EventLogConsolidator.Controls
{
    public class DetailsItem
    {
        private string _message = string.Empty;

        public string Message
        {
            // The cleanup runs on every read; the stored text itself stays unchanged.
            get { return PrepareMessage(_message); }
            set { _message = value; }
        }

        private string PrepareMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                // Splits only on Environment.NewLine, so on Windows a bare \n stays inside a line.
                // Example: "  a \r\n\r\n b" reads back as "a\r\nb", with lines trimmed and blank
                // lines dropped.
                var lines = Regex.Split(message, Environment.NewLine);
                var list = new List<string>();
                for (var i = 0; i < lines.Length; i++)
                {
                    lines[i] = lines[i].Trim();
                    if (!string.IsNullOrEmpty(lines[i]))
                        list.Add(lines[i]);
                }
                return string.Join(Environment.NewLine, list.ToArray());
            }
            // Null and empty messages both read back as an empty string.
            return string.Empty;
        }
        public string LogType { get; set; }
        public string Source { get; set; }
        public long EventID { get; set; }
        public string Level { get; set; }
        public string User { get; set; }
        public DateTime LoggedTime { get; set; }
        public string Category { get; set; }
        public string MachineName { get; set; }
    }
}

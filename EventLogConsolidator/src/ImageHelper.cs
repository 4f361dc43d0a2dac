/*
 * Maps an event log entry type to a pack URI for its icon in the assembly's Images folder,
 * returning an empty string for any type without an icon.
 */
using System.Diagnostics;

namespace EventLogConsolidator
{
    public class ImageHelper
    {
        public static string GetImagePathFromStatus(EventLogEntryType type)
        {
            // {0} takes the icon file name, so Error gives ".../Images/stop_16x16.png".
            const string root = "/EventLogConsolidator;component/Images/{0}";

            switch (type)
            {
                case EventLogEntryType.Information:
                    return string.Format(root, "icon_info.png");

                case EventLogEntryType.SuccessAudit:
                    return string.Format(root, "SuccessAudit_01.png");

                case EventLogEntryType.Warning:
                    return string.Format(root, "warning_16x16.png");

                case EventLogEntryType.FailureAudit:
                    return string.Format(root, "FailureAudit_02.png");

                case EventLogEntryType.Error:
                    return string.Format(root, "stop_16x16.png");

                // Any other value, including an integer cast to the enum, yields an empty string.
                default:
                    return string.Empty;
            }
        }
    }
}

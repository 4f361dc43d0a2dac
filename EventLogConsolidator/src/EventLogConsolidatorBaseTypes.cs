/*
 * Shared enums and the callback delegate that the controller uses to talk to the window.
 */
using System;

namespace EventLogConsolidator
{
    [Flags]
    public enum EventLogStatus
    {
        /// <summary>
        /// Each value is its own bit, None included, so None is not the empty flag set; Warn
        /// combined with Critical is 0xC.
        /// </summary>
        None = 0x1,
        Ok = 0x2,
        Warn = 0x4,
        Critical = 0x8,
    }

    public enum ControllerResponse
    {
        Loading,
        ResultsReady,
        EnableTimeFilter,
        /// <summary>
        /// Set explicitly to 4, so the value 3 is skipped.
        /// </summary>
        NoEventsToDisplay = 4,
    }

    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }

    public enum DataState
    {
        Ok,
        Loading,
        NoData
    }

    /// <summary>
    /// The controller's callback to the window; the parameters depend on the response.
    /// </summary>
    public delegate void ResponseAction(ControllerResponse action, params object[] parameters);

    public enum SaveServerAction
    {
        None,
        SaveOnly,
        SaveAdnNew
    }
}

using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Help topics of the configuration dialogs.
    /// </summary>
    public static class HelpTopics
    {
        public enum TopicId
        {
            InstrumentConfigGeneral,
            InstrumentConfigSignals,
            InstrumentConfigAnalogOut,
            InstrumentConfigTrend,
            InstrumentConfigDemoChromatogram
        }
    }

    /// <summary>
    /// Opens the help for a topic of a configuration dialog.
    /// </summary>
    /// <remarks>
    /// Showing help belongs to the host's help system, which is not part of this library. This
    /// implementation opens nothing and only records the request in the trace.
    /// </remarks>
    public class HelpManager
    {
        /// <summary>
        /// Requests the help of a topic for the window that has the given handle.
        /// </summary>
        /// <param name="owner">Handle of the window asking for help.</param>
        /// <param name="topic">The topic to show.</param>
        public void CallHelpSystem(IntPtr owner, HelpTopics.TopicId topic)
        {
            System.Diagnostics.Trace.WriteLine("Help requested: " + topic.ToString(), Log.TraceCategory);
        }
    }
}

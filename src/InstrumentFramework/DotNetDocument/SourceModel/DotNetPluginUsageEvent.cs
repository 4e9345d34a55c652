using System.Diagnostics;
using NationalInstruments.InstrumentFramework.Plugins;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Logs how the .NET plug-ins are used.
    /// </summary>
    internal static class DotNetPluginUsageEvent
    {
        /// <summary>
        /// Why a plug-in could not be discovered.
        /// </summary>
        public enum ErrorReason
        {
            DuplicateUniqueName,
        }

        /// <summary>
        /// Writes one trace line naming the plug-in and the reason.
        /// </summary>
        public static void LogDiscoverPluginsError(IPanelPluginInformation pluginInformation, ErrorReason reason)
        {
            Trace.WriteLine($"Discover plug-ins error {reason}: '{pluginInformation.UniqueName}' ({pluginInformation.DisplayName})", nameof(DotNetPluginUsageEvent));
        }
    }
}

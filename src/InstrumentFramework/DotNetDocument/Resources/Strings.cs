namespace NationalInstruments.InstrumentFramework.DotNetDocument.Resources
{
    /// <summary>
    /// The texts that the plug-in shows.
    /// </summary>
    internal static class Strings
    {
        public const string PluginName = ".NET Plug-in";

        /// <summary>
        /// {0} is the unique name that more than one plug-in has.
        /// </summary>
        public const string DuplicatedPluginErrorMessage = "More than one .NET plug-in has the unique name '{0}'. Only the first one found is loaded.";

        public const string DuplicatedPluginErrorTitle = "Duplicate .NET Plug-in";

        public const string FeatureSetName = ".NET Plug-in Document";
    }
}

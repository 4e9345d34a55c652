using System.ComponentModel.Composition;
using NationalInstruments.InstrumentFramework.Plugins;

namespace Example
{
    /// <summary>
    /// A second panel plug-in, installed in the plug-in folder that the example host loads.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "Example.Scope")]
    [ExportMetadata("DisplayName", "Scope")]
    public class ScopePluginFactory : ExamplePluginFactory
    {
    }
}

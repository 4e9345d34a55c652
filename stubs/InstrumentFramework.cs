// Stand-in for the host application's framework (NationalInstruments.InstrumentFramework.*): panel plug-ins, their
// documents and the sequencer integration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;

namespace NationalInstruments.InstrumentFramework.Plugins
{
    public interface IDiscoverHostedContent
    {
        string PluginType { get; }

        string ModelDefinitionType { get; }

        string DefinitionType { get; }

        Task<IEnumerable<IPanelPluginInformation>> QueryPluginInformationAsync();
    }

    public interface IPanelPluginInformation
    {
        string UniqueName { get; }

        string DisplayName { get; }
    }

    public interface IPanelPluginFactory
    {
        IPanelPlugin CreatePlugin(IPanelPluginSession session);
    }

    public interface IPanelPlugin
    {
        object UserInterface { get; }

        Task StopAllOutputsAsync();

        Task OnPinMapSiteSelectionChangedAsync(IEnumerable<int> sites);

        Task OnDocumentSavingAsync(string filePath);

        Task OnDocumentSavedAsync(string filePath);

        void Shutdown();
    }

    public interface IPanelPluginSession
    {
        PanelPresentation PanelPresentation { get; }

        string EditTimeConfiguration { get; set; }

        string RunTimeConfiguration { get; set; }

        bool IsRunning { get; set; }
    }

    public enum PanelPresentation
    {
        Document,
        Embedded,
    }
}

namespace NationalInstruments.InstrumentFramework.Document.SourceModel
{
    public static class PanelPresentationExtensions
    {
        private static readonly ConditionalWeakTable<Element, object> _presentations = new ConditionalWeakTable<Element, object>();

        /// <summary>
        /// Gets the presentation that the host gave the element's panel.
        /// </summary>
        public static PanelPresentation GetPanelPresentation(this Element element) => (PanelPresentation)_presentations.GetValue(element, _ => PanelPresentation.Document);

        public static void SetPanelPresentation(this Element element, PanelPresentation presentation) => _presentations.AddOrUpdate(element, presentation);
    }

    /// <summary>
    /// Reads a plug-in configuration given on the command line as "EditTime=...;RunTime=...".
    /// </summary>
    public static class PluginCommandLineParser
    {
        public static string ParseEditTimeConfiguration(string configuration) => Parse(configuration, "EditTime=");

        public static string ParseRunTimeConfiguration(string configuration) => Parse(configuration, "RunTime=");

        private static string Parse(string configuration, string key) =>
            configuration.Split(';').FirstOrDefault(part => part.StartsWith(key))?.Substring(key.Length) ?? string.Empty;
    }
}

namespace NationalInstruments.InstrumentFramework.Document.Plugins
{
    public interface IPanelPluginDocument
    {
        bool IsRunning { get; }

        string PromptOnCloseMessage { get; }

        void StopAllOutputs();

        void OnSiteFilterChanged(IEnumerable<int> chosenSites);
    }
}

namespace NationalInstruments.InstrumentFramework.TestStandIntegration
{
    public interface ITestStandIntegrationOperationsProvider
    {
        ITestStandIntegrationOperations TestStandIntegrationOperations { get; }

        bool TestStandEditModeInProgress { get; set; }
    }

    public interface ITestStandIntegrationOperations
    {
        string StepName { get; }

        string StepDescription { get; }

        string UserInterfaceText { get; }

        string RunTimeConfiguration { get; }
    }

    public sealed class TestStandCustomPluginIntegrationOperations(
        Func<string> getStepName,
        Func<string> getStepDescription,
        Func<string> getUserInterfaceText,
        Func<string> getRunTimeConfiguration) : ITestStandIntegrationOperations
    {
        public string StepName => getStepName();

        public string StepDescription => getStepDescription();

        public string UserInterfaceText => getUserInterfaceText();

        public string RunTimeConfiguration => getRunTimeConfiguration();
    }
}

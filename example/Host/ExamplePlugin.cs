/*
 * Supplies a panel plug-in that only logs. The factory builds one ExamplePlugin for each session
 * it is given. Every plug-in call prints a line to the console and finishes at once. The plug-in
 * is its own user interface, so a host that shows it shows its ToString text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Plugins;

namespace Example
{
    /// <summary>
    /// An example panel plug-in, standing for a third party's: it prints each call that reaches it.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "Example.Echo")]
    [ExportMetadata("DisplayName", "Echo")]
    public class ExamplePluginFactory : IPanelPluginFactory
    {
        /// <summary>
        /// GetType().Name is the runtime type, so a subclass exported under its own metadata, such
        /// as ScopePluginFactory, names its plug-ins after itself.
        /// </summary>
        public IPanelPlugin CreatePlugin(IPanelPluginSession session) => new ExamplePlugin(GetType().Name, session);
    }

    public sealed class ExamplePlugin : IPanelPlugin
    {
        private readonly string _name;

        public ExamplePlugin(string name, IPanelPluginSession session)
        {
            _name = name;
            Session = session;
            Console.WriteLine($"{_name}: created ({session.PanelPresentation}) edit='{session.EditTimeConfiguration}' runtime='{session.RunTimeConfiguration}'");
        }

        public IPanelPluginSession Session { get; }

        public object UserInterface => this;

        public Task StopAllOutputsAsync() => Print("stop all outputs");

        public Task OnPinMapSiteSelectionChangedAsync(IEnumerable<int> sites) => Print($"sites {string.Join(",", sites)}");

        public Task OnDocumentSavingAsync(string filePath) => Print($"saving {filePath}");

        public Task OnDocumentSavedAsync(string filePath) => Print($"saved {filePath}");

        public void Shutdown() => Print("shut down");

        public override string ToString() => $"{_name} panel";

        /// <summary>
        /// Hands back an already completed task, so no async member leaves work running.
        /// </summary>
        private Task Print(string text)
        {
            Console.WriteLine($"{_name}: {text}");
            return Task.CompletedTask;
        }
    }
}

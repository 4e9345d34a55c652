/*
 * Bridges one panel plug-in to its definition. The constructor asks the definition for its plug-in
 * factory and creates the plug-in with this session. From then on, the plug-in reads configuration
 * and running state straight from the definition and writes each change back in its own user
 * transaction. The other methods only forward shutdown, stop, site and save notices to the plug-in
 * and return its tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Runs the panel plug-in of a definition: creates it from the definition's plug-in factory and is its session,
    /// through which it reads and sets the definition's configuration and running state.
    /// </summary>
    internal sealed class DotNetPluginSession : IPanelPluginSession
    {
        private readonly DotNetDefinition _definition;
        private readonly IPanelPlugin _plugin;

        public DotNetPluginSession(DotNetDefinition definition)
        {
            _definition = definition;
            // The Boolean result is discarded, so the constructor relies on the definition already
            // having a factory.
            definition.TryGetPluginFactoryAndInformation(out var pluginFactory, out _);
            // Passes this before the constructor ends. _definition is already set, so the plug-in
            // may read configuration during CreatePlugin, as ExamplePlugin does. _plugin is not
            // yet set, so UserInterface cannot be used there.
            _plugin = pluginFactory.CreatePlugin(this);
        }

        /// <summary>
        /// Gets the plug-in's user interface.
        /// </summary>
        public object UserInterface => _plugin.UserInterface;

        public PanelPresentation PanelPresentation => _definition.PanelPresentation;

        public string EditTimeConfiguration
        {
            get => _definition.EditTimeConfiguration;
            set => SetInTransaction("Set edit time configuration", () => _definition.EditTimeConfiguration = value);
        }

        public string RunTimeConfiguration
        {
            get => _definition.RunTimeConfiguration;
            set => SetInTransaction("Set run time configuration", () => _definition.RunTimeConfiguration = value);
        }

        public bool IsRunning
        {
            get => _definition.IsRunning;
            set => SetInTransaction("Set running state", () => _definition.IsRunning = value);
        }

        public void ShutdownPlugin() => _plugin.Shutdown();

        public Task OnStopAllOutputsAsync() => _plugin.StopAllOutputsAsync();

        public Task OnPinMapSiteSelectionChangedAsync(IEnumerable<int> sites) => _plugin.OnPinMapSiteSelectionChangedAsync(sites);

        public Task OnDocumentSavingAsync(string filePath) => _plugin.OnDocumentSavingAsync(filePath);

        public Task OnDocumentSavedAsync(string filePath) => _plugin.OnDocumentSavedAsync(filePath);

        /// <summary>
        /// Each set is one user transaction, so undo reverses a single plug-in change. If setValue
        /// throws, Commit is skipped and the transaction is disposed uncommitted.
        /// </summary>
        private void SetInTransaction(string name, Action setValue)
        {
            using var transaction = _definition.TransactionManager.BeginTransaction(name, TransactionPurpose.User);
            setValue();
            transaction.Commit();
        }
    }
}

/*
 * Document shell around a DotNetDefinition, created one per opened file by DotNetDocumentType. It
 * forwards the running state, site selection and stop-outputs requests to the definition and its
 * plugin session. It re-raises the definition's IsRunning change on itself, and it picks between
 * the plugin view and a missing-plugin error view depending on whether the plugin is installed.
 * Integration operations are built lazily from closures that read the definition's current values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.DotNetDocument.Resources;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// NonShared creation gives each opened document its own instance and its own cached
    /// integration operations.
    /// </summary>
    [Export(typeof(DotNetDocument))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    internal sealed class DotNetDocument : SourceFileDocument, IPanelPluginDocument, ITestStandIntegrationOperationsProvider
    {
        private ITestStandIntegrationOperations _testStandIntegrationOperations;

        /// <summary>
        /// Mirrors the definition; ModelPropertyChanged keeps listeners of this document's
        /// IsRunning informed.
        /// </summary>
        public bool IsRunning => DotNetDefinition.IsRunning;

        public string PromptOnCloseMessage => string.Empty;

        public override bool ShowToolBar => false;

        /// <summary>
        /// Assumes the document's Definition is a DotNetDefinition. Any other type throws
        /// InvalidCastException.
        /// </summary>
        public DotNetDefinition DotNetDefinition => (DotNetDefinition)Definition;

        public ITestStandIntegrationOperations TestStandIntegrationOperations
        {
            get
            {
                // use closure on DotNetDefinition.DisplayName instead of this.DisplayName
                // because otherwise UpdateUserInterfaceText will always get called with the display name from the definition
                // at the time of first use, not at the time of call.
                _testStandIntegrationOperations ??= new TestStandCustomPluginIntegrationOperations(
                                            () => DotNetDefinition.DisplayName,
                                            () => DotNetDefinition.DisplayName,
                                            () => DotNetDefinition.DisplayName,
                                            () => DotNetDefinition.RunTimeConfiguration);

                // Built on first access and reused after that, which is why the closures above are
                // needed to pick up later values.
                return _testStandIntegrationOperations;
            }
        }

        public bool TestStandEditModeInProgress { get; set; }

        /// <summary>
        /// May be null, in which case adding and removing observers silently does nothing.
        /// </summary>
        private IModelNotificationManager NotificationManager => DotNetDefinition.TransactionManager.NotificationManager;

        public override DocumentToolBarViewModel CreateToolBarViewModel() => new DocumentToolBarViewModel();

        public void AddDotNetDefinitionObserver(IModelObserver observer)
        {
            NotificationManager?.AddObserver(DotNetDefinition, observer);
        }

        public void RemoveDotNetDefinitionObserver(IModelObserver observer)
        {
            NotificationManager?.RemoveObserver(DotNetDefinition, observer);
        }

        public void StopAllOutputs()
        {
            // Fire-and-forget; like OnSiteFilterChanged, nothing is sent when there is no plugin session.
            DotNetDefinition.PluginSession?.OnStopAllOutputsAsync().IgnoreAwait();
        }

        public void OnSiteFilterChanged(IEnumerable<int> chosenSites)
        {
            // The setter stores and notifies only when the contents differ, but the session below
            // is told on every call.
            DotNetDefinition.SelectedSites = chosenSites;
            DotNetDefinition.PluginSession?.OnPinMapSiteSelectionChangedAsync(DotNetDefinition.SelectedSites).IgnoreAwait();
        }

        public override void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem)
        {
            base.ModelPropertyChanged(modelElement, propertyName, transactionItem);

            // Only changes on the DotNetDefinition matter here. Other elements are left to the
            // base handling alone.
            if (modelElement is not SourceModel.DotNetDefinition)
            {
                return;
            }

            // nameof(IsRunning) gives the same string as the definition's property name, so the
            // names match.
            if (string.Equals(propertyName, nameof(IsRunning)))
            {
                this.NotifyPropertyChanged(nameof(IsRunning));
            }
        }

        protected override IEnumerable<IDocumentEditControlInfo> CreateDefaultEditControls()
        {
            // The plugin view is created only when the catalog resolves the plugin. Otherwise an
            // error view names the plugin by its stored display name.
            if (DotNetDefinition.IsPluginInstalled)
            {
                return new[]
                {
                    new Design.DotNetViewInformation(this)
                };
            }
            else
            {
                return ShellUtilities.CreateMissingPluginErrorDocumentInformation(this, DotNetDefinition.DisplayName);
            }
        }
    }

    [ExportDocumentType(
        typeof(Strings),
        DotNetDocumentType.ModelDefinitionType,
        null,
        "pack://application:,,,/NationalInstruments.InstrumentFramework.DotNetDocument.Plugin;component/resources/images/dotnet_16x16.png",
        "pack://application:,,,/NationalInstruments.InstrumentFramework.DotNetDocument.Plugin;component/resources/images/dotnet_16x16.png",
        "",
        false,
        default(UserAddableState),
        true,
        0.5,
        true,
        "pack://application:,,,/NationalInstruments.InstrumentFramework.DotNetDocument.Plugin;component/resources/images/dotnet_16x16.png",
        "pack://application:,,,/NationalInstruments.InstrumentFramework.DotNetDocument.Plugin;component/resources/images/dotnet_16x16.png",
        false,
        default(CodeReadiness),
        null,
        false,
        default(CodeReadiness))]
    public class DotNetDocumentType : IDocumentType
    {
        /// <summary>
        /// The ModelDefinitionType of the document.
        /// </summary>
        public const string ModelDefinitionType = "NationalInstruments.InstrumentFramework.DotNetDocument";

        /// <summary>
        /// Gets or sets the <see cref="CompositionHost"/> instance.
        /// </summary>
        [Import]
        public ICompositionHost Host { get; set; }

        /// <summary>
        /// No alternate envoy is chosen; the given envoy is used as is.
        /// </summary>
        public Envoy SelectAlternateEnvoyForDocument(Envoy envoy)
        {
            return envoy;
        }

        /// <summary>
        /// The envoy is not used here. The new document only receives the composition host.
        /// </summary>
        public NationalInstruments.Shell.Document CreateDocument(Envoy envoy)
        {
            return new DotNetDocument
            {
                Host = this.Host
            };
        }
    }
}

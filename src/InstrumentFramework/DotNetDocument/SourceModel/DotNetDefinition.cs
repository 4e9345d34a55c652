/*
 * Models the plugin-panel document element: it holds the plugin's unique and display names and its
 * edit-time and run-time configuration strings, plus a running flag, the selected sites and an
 * optional plugin session. Instances come only from Create, which serves both new definitions and
 * the XML parser, and Initialize adds a post-parse fixup only when loading. The fixup and the lazy
 * DisplayName getter look up the plugin in the shared DotNetPluginDiscoverHostedContent catalog,
 * with the unique name preferred over the display name. Configuration, running and site changes go
 * through the TransactionRecruiter so that observers are told. The session is created and closed
 * by CreatePluginSession and ClosePluginSession.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Provides a model for the DotNet document element.
    /// </summary>
    /// <remarks>This class is not thread-safe.</remarks>
    public sealed class DotNetDefinition : Definition
    {
        #region Fields

        /// <summary>
        /// Used together with DotNetNamespaceSchema.ParsableNamespaceName both by XmlElementName
        /// and by the parser attribute on Create, so saving and loading agree on the element.
        /// </summary>
        public const string ElementName = "DotNetDefinition";
        /// <summary>
        /// Returned by ModelDefinitionType, named by the definition factory export on Create, and
        /// returned by DotNetInitializeEnvoy.InitializeItem, so all of them bind to this type.
        /// </summary>
        public const string DefinitionType = "NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel.DotNetDefinition";
        /// <summary>
        /// Defines the <see cref="DisplayName"/> property symbol.
        /// </summary>
        public static readonly DynamicProperties.PropertySymbol DisplayNamePropertySymbol =
             ExposeStaticProperty<DotNetDefinition>(
            "DisplayName",
            (o) => o.DisplayName,
            (o, v) => o.DisplayName = (string)v,
            PropertySerializers.StringSerializer,
            string.Empty);

        /// <summary>
        /// Defines the <see cref="UniqueName"/> property symbol.
        /// </summary>
        public static readonly DynamicProperties.PropertySymbol UniqueNamePropertySymbol =
            ExposeStaticProperty<DotNetDefinition>(
                "UniqueName",
                (o) => o.UniqueName,
                (o, v) => o.UniqueName = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);

        /// <summary>
        /// Defines the <see cref="EditTimeConfiguration"/> property symbol.
        /// </summary>
        public static readonly DynamicProperties.PropertySymbol EditTimeConfigurationPropertySymbol =
            ExposeStaticProperty<DotNetDefinition>(
                "EditTimeConfiguration",
                (o) => o.EditTimeConfiguration,
                (o, v) => o.EditTimeConfiguration = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);

        /// <summary>
        /// Defines the <see cref="RunTimeConfiguration"/> property symbol.
        /// </summary>
        public static readonly DynamicProperties.PropertySymbol RunTimeConfigurationPropertySymbol =
            ExposeStaticProperty<DotNetDefinition>(
            "RunTimeConfiguration",
            (o) => o.RunTimeConfiguration,
                (o, v) => o.RunTimeConfiguration = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);

        /// <summary>
        /// The running flag and the selected sites have no property symbol with a serializer,
        /// unlike the four strings above.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// An empty value means not yet resolved: the DisplayName getter fills it from the plugin
        /// metadata on demand.
        /// </summary>
        private string _displayName = string.Empty; // The exact display name of the plugin as found in its metadata.
        private string _editTimeConfiguration = string.Empty;
        private string _runTimeConfiguration = string.Empty;
        /// <summary>
        /// Starts as an empty sequence rather than null, so the first SequenceEqual in
        /// SelectedSites has something to compare.
        /// </summary>
        private IEnumerable<int> _selectedSites = Enumerable.Empty<int>();
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Private, so each instance is built through Create and always gets Initialize.
        /// </summary>
        private DotNetDefinition()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the model keyword of the definition type that this class models.
        /// </summary>
        public override BindingKeyword ModelDefinitionType => DefinitionType;

        public PanelPresentation PanelPresentation
            => this.GetPanelPresentation();

        public string DisplayName
        {
            get
            {
                // Lazy fill: when no display name is stored and the catalog finds the plugin by
                // UniqueName, its metadata name is cached. Otherwise the stored value, possibly
                // empty, is returned, and the lookup repeats on each later get.
                if (string.IsNullOrEmpty(_displayName)
                    && this.Host.GetSharedExportedValue<DotNetPluginDiscoverHostedContent>().TryGetPluginFactoryAndInfoByUniqueName(UniqueName, out _, out var pluginInformation))
                {
                    _displayName = pluginInformation.DisplayName;
                }

                return _displayName;
            }
            // Writes the field directly without a transaction item; the property symbol and the
            // post-parse fixup set it this way.
            private set => _displayName = value;
        }

        /// <summary>
        /// Gets or sets the unique name of the plugin that is persisted.
        /// </summary>
        public string UniqueName { get; internal set; }

        public string EditTimeConfiguration
        {
            get => _editTimeConfiguration;
            set
            {
                // Equal writes are ignored, so no transaction item is made for a no-op.
                if (_editTimeConfiguration != value)
                {
                    // Enlists the old and new values with a setter for the field before assigning,
                    // so the transaction can later write either value back.
                    this.TransactionRecruiter.EnlistPropertyItem(this, nameof(EditTimeConfiguration),
                        _editTimeConfiguration,
                        value,
                        (s, reason) => _editTimeConfiguration = s,
                        TransactionHints.None);
                    _editTimeConfiguration = value;
                }
            }
        }

        public string RunTimeConfiguration
        {
            get => _runTimeConfiguration;
            set
            {
                if (_runTimeConfiguration != value)
                {
                    // Same pattern as EditTimeConfiguration: enlist old, new and a field setter,
                    // then assign.
                    this.TransactionRecruiter.EnlistPropertyItem(this, nameof(RunTimeConfiguration),
                        _runTimeConfiguration,
                        value,
                        (s, reason) => _runTimeConfiguration = s,
                        TransactionHints.None);
                    _runTimeConfiguration = value;
                }
            }
        }

        /// <summary>
        /// Internal state set by DotNetDocument.OnSiteFilterChanged. The reference is stored as
        /// given, and a null value makes SequenceEqual throw ArgumentNullException.
        /// </summary>
        internal IEnumerable<int> SelectedSites
        {
            get => _selectedSites;
            set
            {
                // Compares contents, not references: with stored sites {1, 2} and a new list {1,
                // 2}, nothing is stored or notified. With {1, 3}, the value is stored and then the
                // change is enlisted.
                if (!_selectedSites.SequenceEqual(value))
                {
                    _selectedSites = value;
                    this.TransactionRecruiter.EnlistPropertyChanged(this, nameof(SelectedSites));
                }
            }
        }

        /// <summary>
        /// DotNetDocument.ModelPropertyChanged watches for this property name and re-raises
        /// IsRunning on the document.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning != value)
                {
                    // The change is enlisted before the field is updated, the reverse of the order
                    // in SelectedSites.
                    this.TransactionRecruiter.EnlistPropertyChanged(this, nameof(IsRunning));
                    _isRunning = value;
                }
            }
        }
        /// <summary>
        /// Gets the <see cref="XName"/> that is used by the serializer for this element.
        /// </summary>
        public override XName XmlElementName => XName.Get(ElementName, DotNetNamespaceSchema.ParsableNamespaceName);

        /// <summary>
        /// Null until CreatePluginSession and again after ClosePluginSession, so callers reach it
        /// with ?.
        /// </summary>
        internal DotNetPluginSession PluginSession { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Element" /> uses a <see cref="BindingKeyword" />
        /// to uniquely identify it.
        /// </summary>
        protected override bool UsesUniqueIdentifier => true;

        /// <summary>
        /// Exported both as the definition factory for DefinitionType and as the XML parser for
        /// ElementName, so new and loaded definitions both pass through Initialize.
        /// </summary>
        [ExportDefinitionFactory(DefinitionType)]
        [XmlParserFactoryMethod(ElementName, DotNetNamespaceSchema.ParsableNamespaceName)]
        public static DotNetDefinition Create(IElementCreateInfo elementCreateInfo)
        {
            var newElement = new DotNetDefinition();
            newElement.Initialize(elementCreateInfo);
            return newElement;
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// True only when UniqueName is non-empty and the catalog resolves it to a plugin.
        /// </summary>
        public bool IsPluginInstalled
            => this.TryGetPluginFactoryAndInformation(out _, out _);

        public bool TryGetPluginFactoryAndInformation(out IPanelPluginFactory pluginFactory, out IPanelPluginInformation pluginInformation)
        {
            // The out values are set first, so they are null whenever false is returned, including
            // for an empty UniqueName.
            pluginFactory = null;
            pluginInformation = null;
            var result = false;

            if (!string.IsNullOrEmpty(UniqueName))
            {
                result = this.Host.GetSharedExportedValue<DotNetPluginDiscoverHostedContent>()
                                  .TryGetPluginFactoryAndInfoByUniqueName(UniqueName, out pluginFactory, out pluginInformation);
            }

            return result;
        }

        protected override void Initialize(IElementCreateInfo info)
        {
            base.Initialize(info);

            // Only parsed definitions get the fixup. A newly created definition keeps whatever
            // names it is given.
            if (info.ForParse)
            {
                // Runs after parsing so that the persisted names have been read in before they are
                // reconciled with the installed plugins.
                info.FixupRegistrar.RegisterPostParseFixup(this, (element, elementServices) =>
                {
                    UpdateDisplayNameAndUniqueNameToMatchLatestPluginMetadata(element);
                });
            }
        }

        internal void CreatePluginSession()
        {
            // Overwrites any current session. Only ClosePluginSession shuts a session down.
            PluginSession = new DotNetPluginSession(this);
        }

        internal void ClosePluginSession()
        {
            // Shuts the plugin down only if a session exists, then clears it, so a second close
            // does nothing.
            PluginSession?.ShutdownPlugin();
            PluginSession = null;
        }

        private static void UpdateDisplayNameAndUniqueNameToMatchLatestPluginMetadata(Element element)
        {
            var dotNetDefinition = (DotNetDefinition)element;

            // The unique name takes precedence: when it is set and found, the display name is
            // refreshed from the metadata. When it is empty, a non-empty display name is used to
            // find the plugin and fill in UniqueName. Both writes use non-transacted setters.
            if (!string.IsNullOrEmpty(dotNetDefinition.UniqueName))
            {
                if (dotNetDefinition.Host.GetSharedExportedValue<DotNetPluginDiscoverHostedContent>()
                                        .TryGetPluginFactoryAndInfoByUniqueName(dotNetDefinition.UniqueName, out _, out var pluginInformation))
                {
                    dotNetDefinition.DisplayName = pluginInformation.DisplayName;
                }
            }
            else if (!string.IsNullOrEmpty(dotNetDefinition.DisplayName)
                && dotNetDefinition.Host.GetSharedExportedValue<DotNetPluginDiscoverHostedContent>()
                                        .TryGetPluginFactoryAndInfoByDisplayName(dotNetDefinition.DisplayName, out _, out var pluginInformation))
            {
                dotNetDefinition.UniqueName = pluginInformation.UniqueName;
            }
        }

        /// <summary>
        /// Splits one command-line string into its edit-time and run-time parts and applies them in
        /// a single transaction marked LoadFromDisk.
        /// </summary>
        internal void ApplyCommandLineConfiguration(string pluginConfiguration)
        {
            var parsedEditTimeConfiguration = PluginCommandLineParser.ParseEditTimeConfiguration(pluginConfiguration);
            var parsedRunTimeConfiguration = PluginCommandLineParser.ParseRunTimeConfiguration(pluginConfiguration);

            using var transaction = TransactionManager.BeginTransaction(
                "Set initial plugin configuration",
                TransactionPurpose.LoadFromDisk);

            // A part that parses as empty leaves the current configuration as it is rather than
            // clearing it.
            if (!string.IsNullOrEmpty(parsedEditTimeConfiguration))
            {
                EditTimeConfiguration = parsedEditTimeConfiguration;
            }

            if (!string.IsNullOrEmpty(parsedRunTimeConfiguration))
            {
                RunTimeConfiguration = parsedRunTimeConfiguration;
            }

            // If a setter throws before this line, the using disposes the transaction without
            // committing it.
            transaction.Commit();
        }

        #endregion Methods
    }
}

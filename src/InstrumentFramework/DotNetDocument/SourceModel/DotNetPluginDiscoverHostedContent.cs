/*
 * Collects the panel plug-in factories that MEF discovers and lets callers find them by unique
 * name or display name, or list their metadata. MEF fills the import property and then calls
 * OnImportsSatisfied, which indexes the factories by unique name. All lookups and queries read
 * only that index, so they find nothing until that step has run. Factories stay lazy and are only
 * created when a lookup returns one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.DotNetDocument.Resources;
using NationalInstruments.InstrumentFramework.Plugins;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Is inherited from IDiscoverHostedContent and returns plugin information
    /// </summary>
    [Export(typeof(DotNetPluginDiscoverHostedContent))]
    [Export(typeof(IDiscoverHostedContent))]
    public class DotNetPluginDiscoverHostedContent : IDiscoverHostedContent, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Constructor of class which sets PluginType, ModelDefinitionType and DefinitionType
        /// </summary>
        public DotNetPluginDiscoverHostedContent()
        {
            // These three type strings are fixed when the object is built and never change.
            PluginType = Strings.PluginName;
            ModelDefinitionType = DotNetDocumentType.ModelDefinitionType;
            DefinitionType = DotNetDefinition.DefinitionType;
        }

        /// <summary>
        /// Get the PluginType
        /// </summary>
        public string PluginType { get; }

        /// <summary>
        /// Get the ModelDefinitionType
        /// </summary>
        public string ModelDefinitionType { get; }

        /// <summary>
        /// Get the DefinitionType
        /// </summary>
        public string DefinitionType { get; }

        /// <summary>
        /// MEF sets this to every exported IPanelPluginFactory together with its
        /// IPanelPluginInformation metadata.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IPanelPluginFactory, IPanelPluginInformation>> DiscoveredDotNetPluginData
        {
            get;
            set;
        }

        /// <summary>
        /// The first factory seen for a name wins. For example, if two plug-ins both declare
        /// "Scope", the second is logged, reported in a message box and dropped.
        /// </summary>
        public void OnImportsSatisfied()
        {
            foreach (var panelPlugInFactory in DiscoveredDotNetPluginData)
            {
                var pluginInformation = panelPlugInFactory.Metadata;
                // Plug-ins without a unique name are left out of the index, so no lookup or query
                // can ever find them.
                if (string.IsNullOrEmpty(pluginInformation.UniqueName))
                {
                    continue;
                }
                if (_panelPluginFactoriesByUniqueName.ContainsKey(pluginInformation.UniqueName))
                {
                    DotNetPluginUsageEvent.LogDiscoverPluginsError(pluginInformation, DotNetPluginUsageEvent.ErrorReason.DuplicateUniqueName);
                    NIMessageBox.Show(
                        string.Format(Strings.DuplicatedPluginErrorMessage, pluginInformation.UniqueName),
                        Strings.DuplicatedPluginErrorTitle);
                    continue;
                }
                _panelPluginFactoriesByUniqueName.Add(pluginInformation.UniqueName, panelPlugInFactory);
            }
        }

        /// <summary>
        /// Gets the first plug-in and information with the specified unique name in this bridge.
        /// </summary>
        public bool TryGetPluginFactoryAndInfoByUniqueName(string uniqueName, out IPanelPluginFactory pluginFactory, out IPanelPluginInformation pluginInformation)
        {
            // Dictionary throws ArgumentNullException when the key is null.
            if (_panelPluginFactoriesByUniqueName.TryGetValue(uniqueName, out var panelPluginFactory))
            {
                // Reading Value creates the factory instance the first time it is accessed.
                pluginFactory = panelPluginFactory.Value;
                pluginInformation = panelPluginFactory.Metadata;
                return true;
            }

            pluginFactory = null;
            pluginInformation = null;
            return false;
        }

        /// <summary>
        /// Gets the first plug-in and information with the specified display name in this bridge.
        /// </summary>
        public bool TryGetPluginFactoryAndInfoByDisplayName(string displayName, out IPanelPluginFactory pluginFactory, out IPanelPluginInformation pluginInformation)
        {
            // This is a linear scan of the indexed plug-ins. Among plug-ins that share a display
            // name, the match is whichever one the dictionary enumerates first.
            var panelPluginFactory = _panelPluginFactoriesByUniqueName.Values.FirstOrDefault(x => x.Metadata.DisplayName == displayName);
            if (panelPluginFactory != null)
            {
                pluginFactory = panelPluginFactory.Value;
                pluginInformation = panelPluginFactory.Metadata;

                return true;
            }

            pluginFactory = null;
            pluginInformation = null;
            return false;
        }
        /// <summary>
        /// Only metadata is read, so no factory gets created. The result is a list copied at the
        /// time of the call.
        /// </summary>
        public async Task<IEnumerable<IPanelPluginInformation>> QueryPluginInformationAsync()
        {
            return _panelPluginFactoriesByUniqueName.Values.Select(x => x.Metadata).ToList();
        }

        /// <summary>
        /// Keys are compared with the default string comparer, which is ordinal and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Lazy<IPanelPluginFactory, IPanelPluginInformation>> _panelPluginFactoriesByUniqueName =
            new Dictionary<string, Lazy<IPanelPluginFactory, IPanelPluginInformation>>();
    }
}

using System;
using System.ComponentModel.Composition;
using System.Reflection;
using NationalInstruments.DynamicProperties;
using NationalInstruments.InstrumentFramework.DotNetDocument.Resources;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Provides the global namespace schema for the IFDotNetDocument.
    /// </summary>
    [ParsableNamespaceSchema(ParsableNamespaceName, CurrentVersionAsString)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class DotNetNamespaceSchema : NamespaceSchema
    {
        /// <summary>
        /// Stores the XML namespace name for the DotNet document.
        /// </summary>
        public const string ParsableNamespaceName = "http://www.ni.com/InstrumentFramework/DotNetDocument/SourceModel/DotNetDocument";

        /// <summary>
        /// Version for the file schema.
        /// </summary>
        public const string CurrentVersionAsString = "1.0.0d0";

        /// <summary>
        /// Constructs a <see cref="DotNetNamespaceSchema"/> with the proper version.
        /// </summary>
        public DotNetNamespaceSchema() : base(Assembly.GetExecutingAssembly())
        {
            // Parsed from the same constant passed to the schema attribute, so the declared and
            // runtime versions always agree.
            Version = VersionExtensions.Parse(CurrentVersionAsString);
        }

        /// <inheritdoc/>
        public override string FeatureSetName => Strings.FeatureSetName;

        /// <inheritdoc/>
        public override string NamespaceName => ParsableNamespaceName;
    }
}

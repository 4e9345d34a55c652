/*
 * Envoy initialization service that marks each envoy of the DotNet document type with
 * DotNetDefinition.DefinitionType, so that its definition is created by DotNetDefinition.Create.
 * The factory below binds the service to DotNetDocumentType.ModelDefinitionType. The project and
 * finalize hooks are empty.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// Provides the initialization of the envoys when they are created.
    /// </summary>
    public sealed class DotNetInitializeEnvoy : EnvoyService, IInitializeEnvoy
    {
        public void InitializeProject()
        {
        }

        /// <summary>
        /// Ignores the keyword lists and newDefinition, and returns the same definition type for
        /// new and existing items alike.
        /// </summary>
        public BindingKeyword InitializeItem(Envoy envoy, IList<BindingKeyword> addKeywords, IList<BindingKeyword> removeKeywords, bool newDefinition)
        {
            return DotNetDefinition.DefinitionType;
        }

        public void FinalizeInitialization(Envoy envoy, bool newDefinition)
        {
        }
    }

    /// <summary>
    /// Provides an <see cref="EnvoyServiceFactory"/> for <see cref="IInitializeEnvoy"/>.
    /// </summary>
    [ExportEnvoyServiceFactory(typeof(IInitializeEnvoy))]
    [BindsToModelDefinitionType(DotNetDocumentType.ModelDefinitionType)]
    public class DotNetInitializeEnvoyFactory : EnvoyServiceFactory
    {
        /// <inheritdoc />
        protected override EnvoyService CreateService()
        {
            // A new service instance is made for each call.
            return new DotNetInitializeEnvoy();
        }
    }
}

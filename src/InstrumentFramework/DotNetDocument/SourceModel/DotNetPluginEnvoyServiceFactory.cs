/*
 * Envoy service bound to the DotNet document type and attached when the envoy loads. On attach it
 * starts the project-level IDotNetProjectEnvoyService. Around each save it passes the file path to
 * the definition's plugin session, if there is one, before the base save handling runs.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    [ExportEnvoyServiceFactory(typeof(EnvoyService))]
    [BindsToModelDefinitionType(DotNetDocumentType.ModelDefinitionType)]
    [BindOnLoaded]
    internal sealed class DotNetPluginEnvoyServiceFactory : EnvoyServiceFactory
    {
        protected override EnvoyService CreateService() =>
            new DotNetPluginEnvoyService();

        private sealed class DotNetPluginEnvoyService : EnvoyService
        {
            protected override void OnAttached(Envoy associatedEnvoy)
            {
                base.OnAttached(associatedEnvoy);

                // start the project envoy service early so it listens to updates such as DotNet plugin state, error, selected site state
                _ = associatedEnvoy.Project.EnvoyManagerRootEnvoy.QueryService<IDotNetProjectEnvoyService>();
            }

            /// <summary>
            /// The plugin session is told about the save, and awaited, before the base handling
            /// runs.
            /// </summary>
            protected override async Task OnModelSavingAsync(Envoy associatedEnvoy)
            {
                var filePath = associatedEnvoy.GetFilePath();
                // With no session, the ?? yields a completed task, so saving goes on unchanged.
                await (GetPluginSession(associatedEnvoy)?.OnDocumentSavingAsync(filePath) ?? Task.CompletedTask);
                await base.OnModelSavingAsync(associatedEnvoy);
            }

            protected override async Task OnModelSavedAsync(Envoy associatedEnvoy)
            {
                var filePath = associatedEnvoy.GetFilePath();
                // Same order as saving: the session is notified with the file path first, then the
                // base handling runs.
                await (GetPluginSession(associatedEnvoy)?.OnDocumentSavedAsync(filePath) ?? Task.CompletedTask);
                await base.OnModelSavedAsync(associatedEnvoy);
            }

            private static DotNetPluginSession GetPluginSession(Envoy associatedEnvoy)
            {
                return GetDotNetDefinition(associatedEnvoy).PluginSession;
            }

            private static DotNetDefinition GetDotNetDefinition(Envoy associatedEnvoy)
            {
                // Assumes the envoy's reference definition is a DotNetDefinition. Any other type
                // throws InvalidCastException.
                return (DotNetDefinition)associatedEnvoy.ReferenceDefinition;
            }
        }
    }
}

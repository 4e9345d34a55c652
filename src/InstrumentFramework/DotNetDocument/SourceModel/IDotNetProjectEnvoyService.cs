namespace NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel
{
    /// <summary>
    /// The project-level service that listens to the .NET plug-ins; queried on the project's root envoy.
    /// </summary>
    public interface IDotNetProjectEnvoyService
    {
    }
}

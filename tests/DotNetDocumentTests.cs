/*
 * Each test builds a MEF composition from the plug-in's assembly plus only the panel-plug-in
 * factories it names, then drives discovery, documents created or opened through a project and the
 * shell, undo and redo, and saving. RecorderFactory keeps a static Log and Created counter that
 * every factory and Recorder writes to, and the test constructor clears both. The test class also
 * registers itself as a model observer, so the property names of definition changes land in
 * _changes. WriteFile builds source files by hand to check how opening reconciles stored names and
 * versions with the installed plug-ins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.InstrumentFramework.DotNetDocument.Resources;
using NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.Tests
{
    /// <summary>
    /// Runs the jobs through the plug-in as the host joins it: composition, envoys, shell and persistence.
    /// </summary>
    public sealed class DotNetDocumentTests : IModelObserver
    {
        private static readonly XNamespace _namespace = DotNetNamespaceSchema.ParsableNamespaceName;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file name in the
        /// temp folder.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dotnet");
        /// <summary>
        /// Fed only while this instance is registered through AddDotNetDefinitionObserver.
        /// </summary>
        private readonly List<string> _changes = new List<string>();

        /// <summary>
        /// Log and Created are static and shared by every factory and Recorder, so each test must
        /// start from an empty log and a zero count.
        /// </summary>
        public DotNetDocumentTests()
        {
            RecorderFactory.Log.Clear();
            RecorderFactory.Created = 0;
        }

        /// <summary>
        /// Only the property name is kept, so tests compare plain sequences of names.
        /// </summary>
        void IModelObserver.ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem) => _changes.Add(propertyName);

        [Fact]
        public async Task DiscoveryListsPluginsWithoutCreatingFactories()
        {
            var hostedContent = Compose(typeof(RecorderFactory), typeof(SecondFactory)).GetSharedExportedValue<IDiscoverHostedContent>();

            var plugins = await hostedContent.QueryPluginInformationAsync();

            // Each entry reads "UniqueName DisplayName", taken from the factories' export
            // metadata.
            Assert.Equal(new[] { "Test.Recorder Recorder", "Test.Second Second" }, plugins.Select(p => $"{p.UniqueName} {p.DisplayName}"));
            // Zero shows that discovery read only metadata and constructed no factory.
            Assert.Equal(0, RecorderFactory.Created);
            Assert.Equal((Strings.PluginName, DotNetDocumentType.ModelDefinitionType, DotNetDefinition.DefinitionType),
                (hostedContent.PluginType, hostedContent.ModelDefinitionType, hostedContent.DefinitionType));
        }

        [Fact]
        public async Task DiscoverySkipsNamelessAndDropsLaterDuplicateWithLogAndMessage()
        {
            // The duplicate report is searched for in the combined console and trace text.
            var output = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(output);
            Trace.Listeners.Add(new TextWriterTraceListener(output));

            var plugins = await Compose(typeof(NamelessFactory), typeof(RecorderFactory), typeof(DuplicateFactory))
                .GetSharedExportedValue<IDiscoverHostedContent>().QueryPluginInformationAsync();

            // Output is restored before asserting; RemoveAt assumes the listener added above is
            // still the last one.
            Console.SetOut(standardOutput);
            Trace.Listeners.RemoveAt(Trace.Listeners.Count - 1);
            // NamelessFactory has an empty unique name and is skipped, and DuplicateFactory
            // repeats "Test.Recorder" after RecorderFactory and is dropped, leaving only Recorder.
            Assert.Equal("Recorder", Assert.Single(plugins).DisplayName);
            Assert.Contains($"[{Strings.DuplicatedPluginErrorTitle}] {string.Format(Strings.DuplicatedPluginErrorMessage, "Test.Recorder")}", output.ToString());
            Assert.Contains("DuplicateUniqueName: 'Test.Recorder' (Duplicate)", output.ToString());
        }

        [Fact]
        public void FindingPluginCreatesItsFactoryOrAnswersFalseWithNulls()
        {
            var provider = Compose(typeof(RecorderFactory), typeof(SecondFactory)).GetSharedExportedValue<DotNetPluginDiscoverHostedContent>();

            Assert.True(provider.TryGetPluginFactoryAndInfoByUniqueName("Test.Recorder", out var factory, out var information));
            // Created becomes 1 only after the lookup, so the factory is built on demand.
            Assert.Equal((typeof(RecorderFactory), "Recorder", 1), (factory.GetType(), information.DisplayName, RecorderFactory.Created));
            Assert.True(provider.TryGetPluginFactoryAndInfoByDisplayName("Second", out factory, out information));
            Assert.Equal((typeof(SecondFactory), "Test.Second"), (factory.GetType(), information.UniqueName));
            // A display name passed as a unique name must fail, and the || form also requires both
            // out values to be null.
            Assert.False(provider.TryGetPluginFactoryAndInfoByUniqueName("Recorder", out factory, out information) || factory != null || information != null);
            Assert.False(provider.TryGetPluginFactoryAndInfoByDisplayName("Test.Second", out factory, out information) || factory != null || information != null);
        }

        [Fact]
        public void NewDocumentShowsInstalledPluginWithoutToolBar()
        {
            var document = NewDocument();

            Assert.Equal("Recorder", document.DotNetDefinition.DisplayName);
            Assert.False(document.ShowToolBar);
            // The one edit control is the Recorder itself, because its UserInterface returns this.
            Assert.IsType<Recorder>(Assert.Single(document.EditControls));
            // The log line shows the Document presentation and an empty edit-time configuration at
            // creation.
            Assert.Equal("created Document ''", Assert.Single(RecorderFactory.Log));
        }

        [Fact]
        public async Task MissingPluginShowsErrorAndDocumentStopsAndSavesWithoutSession()
        {
            // "Test.Gone" is exported by no composed factory, so no plug-in can be created.
            var document = Open(WriteFile("Gone", "Test.Gone"));

            // With no plug-in, the edit control is an error text rather than a plug-in UI.
            Assert.Contains("'Gone' is not installed", (string)Assert.Single(document.EditControls));
            document.StopAllOutputs();
            await document.Envoy.SaveAsync();
            // The stored unique name survives a save even though the plug-in never loaded.
            Assert.Equal("Test.Gone", XElement.Load(_path).Descendants(_namespace + "UniqueName").Single().Value);
        }

        [Fact]
        public void RunningPluginReachesDocumentAndClosingShutsItDown()
        {
            var document = NewDocument();
            var session = ((Recorder)document.EditControls[0]).Session;
            var documentChanges = new List<string>();
            document.PropertyChanged += (_, e) => documentChanges.Add(e.PropertyName);
            document.AddDotNetDefinitionObserver(this);

            session.EditTimeConfiguration = "edit";
            session.RunTimeConfiguration = "run";
            session.IsRunning = true;
            document.OnSiteFilterChanged(new[] { 1, 2 });
            document.StopAllOutputs();
            // The observer is removed before IsRunning goes back to false, so _changes sees
            // IsRunning once while documentChanges sees both transitions.
            document.RemoveDotNetDefinitionObserver(this);
            session.IsRunning = false;
            document.Close();

            Assert.Equal(("edit", "run", false), (session.EditTimeConfiguration, session.RunTimeConfiguration, document.IsRunning));
            Assert.Equal(new[] { "EditTimeConfiguration", "RunTimeConfiguration", "IsRunning", "SelectedSites" }, _changes);
            Assert.Equal(new[] { "IsRunning", "IsRunning" }, documentChanges);
            // The sites entry is the array passed in; Close reaches the plug-in as "shutdown".
            Assert.Equal(new object[] { "created Document ''", new[] { 1, 2 }, "stop", "shutdown" }, RecorderFactory.Log);
        }

        [Fact]
        public void SameSitesKeepStoredSequenceAndSendNoChange()
        {
            var document = NewDocument();
            var sites = new List<int> { 3 };
            // The first call stores this list instance and passes it to the plug-in.
            document.OnSiteFilterChanged(sites);
            document.AddDotNetDefinitionObserver(this);

            // Same contents as before: the stored instance stays, the plug-in is not called again
            // (the last log entry is still the first list) and observers get nothing.
            document.OnSiteFilterChanged(new List<int> { 3 });

            Assert.Same(sites, document.DotNetDefinition.SelectedSites);
            Assert.Same(sites, RecorderFactory.Log.Last());
            Assert.Empty(_changes);
        }

        [Fact]
        public void UndoAndRedoRestoreConfigurationAndSameTextAddsNoStep()
        {
            var document = NewDocument();
            var session = ((Recorder)document.EditControls[0]).Session;
            var transactionManager = document.DotNetDefinition.TransactionManager;
            session.EditTimeConfiguration = "edit";
            session.RunTimeConfiguration = "run";
            // Setting the value it already has must add no undo step.
            session.RunTimeConfiguration = "run";

            // Undo stack holds [edit, run]; the first Undo reverts "run" to "", which would not
            // happen if the repeated set had pushed a step.
            transactionManager.Undo();
            Assert.Equal(("edit", ""), (session.EditTimeConfiguration, session.RunTimeConfiguration));
            transactionManager.Undo();
            // The second Undo moved edit back to "" and onto the redo stack; Redo reapplies only
            // it, so the run-time value stays "".
            transactionManager.Redo();
            Assert.Equal(("edit", ""), (session.EditTimeConfiguration, session.RunTimeConfiguration));
        }

        [Fact]
        public async Task SaveTellsPluginAndWritesDefinition()
        {
            var document = NewDocument();
            ((Recorder)document.EditControls[0]).Session.RunTimeConfiguration = "run";

            await document.Envoy.SaveAsync();

            // Skip(1) drops the "created" entry; the plug-in hears "saving" before "saved", both
            // with the document path.
            Assert.Equal(new[] { "saving " + _path, "saved " + _path }, RecorderFactory.Log.Skip(1));
            var element = XElement.Load(_path).Element(_namespace + DotNetDefinition.ElementName);
            // Values appear in child order: display name, unique name, an empty value, then the
            // run-time text set above.
            Assert.Equal(new[] { "Recorder", "Test.Recorder", "", "run" }, element.Elements().Select(e => e.Value));
            Assert.Equal("1.0.0.0", element.Attribute("Version").Value);
        }

        [Theory]
        [InlineData("Old", "Test.Recorder", "Recorder", "Test.Recorder")]
        [InlineData("Second", null, "Second", "Test.Second")]
        [InlineData("Gone", "Test.Gone", "Gone", "Test.Gone")]
        public void OpenedDocumentNamesMatchInstalledPlugins(string displayName, string uniqueName, string expectedDisplayName, string expectedUniqueName)
        {
            var definition = Open(WriteFile(displayName, uniqueName)).DotNetDefinition;

            Assert.Equal((expectedDisplayName, expectedUniqueName), (definition.DisplayName, definition.UniqueName));
        }

        [Fact]
        public void FileOfNewerSchemaVersionIsRefused()
        {
            // The file is written without error; opening it with this version throws, and the
            // message names the feature set.
            var exception = Assert.Throws<InvalidDataException>(() => WriteFile("Recorder", "Test.Recorder", "1.0.1d0"));

            Assert.Contains(Strings.FeatureSetName, exception.Message);
        }

        [Fact]
        public void SequencerReadsNameAndRunTimeConfigurationAtCallTime()
        {
            var document = NewDocument();
            var operations = document.TestStandIntegrationOperations;
            Assert.Equal("Recorder", operations.StepName);

            ((Recorder)document.EditControls[0]).Session.RunTimeConfiguration = "run";
            // Renaming through the property symbol after taking operations shows that each
            // property is read at call time, not captured earlier.
            DotNetDefinition.DisplayNamePropertySymbol.SetValue(document.DotNetDefinition, "Renamed");

            Assert.Equal(new[] { "Renamed", "Renamed", "Renamed", "run" },
                new[] { operations.StepName, operations.StepDescription, operations.UserInterfaceText, operations.RunTimeConfiguration });
        }

        /// <summary>
        /// The TypeCatalog holds only the given factories, so each test decides which plug-ins are
        /// installed.
        /// </summary>
        private static CompositionHost Compose(params Type[] pluginFactories) =>
            new CompositionHost(new AssemblyCatalog(typeof(DotNetDocumentType).Assembly), new TypeCatalog(pluginFactories));

        private static SourceModel.DotNetDocument Open(Envoy envoy) => (SourceModel.DotNetDocument)Shell.Document.Open(envoy, PanelPresentation.Document);

        private SourceModel.DotNetDocument NewDocument()
        {
            // A project with only RecorderFactory creates the item, and the unique name is set on
            // the reference definition before opening so the document resolves to Recorder.
            var envoy = new Project(Compose(typeof(RecorderFactory))).CreateItem(_path, DotNetDocumentType.ModelDefinitionType);
            DotNetDefinition.UniqueNamePropertySymbol.SetValue(envoy.ReferenceDefinition, "Test.Recorder");
            return Open(envoy);
        }

        private Envoy WriteFile(string displayName, string uniqueName, string version = "1.0.0d0")
        {
            // A null uniqueName gives null content, which LINQ to XML ignores, so the UniqueName
            // element is left out of the file.
            new XElement("SourceFile", new XAttribute("ModelDefinitionType", DotNetDocumentType.ModelDefinitionType),
                new XElement(_namespace + DotNetDefinition.ElementName, new XAttribute("Version", version),
                    new XElement(_namespace + "DisplayName", displayName),
                    uniqueName == null ? null : new XElement(_namespace + "UniqueName", uniqueName))).Save(_path);
            // The project composes Recorder and Second, so "Test.Gone" stays unresolved.
            return new Project(Compose(typeof(RecorderFactory), typeof(SecondFactory))).OpenItem(_path);
        }
    }

    /// <summary>
    /// Panel plug-ins of the tests; each call that reaches a plug-in is logged.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "Test.Recorder")]
    [ExportMetadata("DisplayName", "Recorder")]
    public class RecorderFactory : IPanelPluginFactory
    {
        /// <summary>
        /// Holds strings, site sequences and creation lines in call order across every plug-in
        /// instance.
        /// </summary>
        public static readonly List<object> Log = new List<object>();

        public static int Created { get; set; }

        /// <summary>
        /// Subclass constructors run this too, so Created counts every factory type built.
        /// </summary>
        public RecorderFactory() => Created++;

        public IPanelPlugin CreatePlugin(IPanelPluginSession session) => new Recorder(session);
    }

    /// <summary>
    /// Inherits RecorderFactory's behavior under distinct metadata.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "Test.Second")]
    [ExportMetadata("DisplayName", "Second")]
    public class SecondFactory : RecorderFactory
    {
    }

    /// <summary>
    /// Shares RecorderFactory's unique name with a different display name, to trigger duplicate
    /// handling.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "Test.Recorder")]
    [ExportMetadata("DisplayName", "Duplicate")]
    public class DuplicateFactory : RecorderFactory
    {
    }

    /// <summary>
    /// Empty unique name, to be skipped by discovery.
    /// </summary>
    [Export(typeof(IPanelPluginFactory))]
    [ExportMetadata("UniqueName", "")]
    [ExportMetadata("DisplayName", "Nameless")]
    public class NamelessFactory : RecorderFactory
    {
    }

    public sealed class Recorder : IPanelPlugin
    {
        public Recorder(IPanelPluginSession session)
        {
            Session = session;
            // Records the presentation and the edit-time configuration seen at creation.
            RecorderFactory.Log.Add($"created {session.PanelPresentation} '{session.EditTimeConfiguration}'");
        }

        public IPanelPluginSession Session { get; }

        public object UserInterface => this;

        public Task StopAllOutputsAsync() => Record("stop");

        /// <summary>
        /// The sequence itself is logged, so tests can check which instance reached the plug-in.
        /// </summary>
        public Task OnPinMapSiteSelectionChangedAsync(IEnumerable<int> sites) => Record(sites);

        public Task OnDocumentSavingAsync(string filePath) => Record("saving " + filePath);

        public Task OnDocumentSavedAsync(string filePath) => Record("saved " + filePath);

        public void Shutdown() => Record("shutdown");

        /// <summary>
        /// Logs synchronously and returns a completed task, so the log order is the call order.
        /// </summary>
        private static Task Record(object call)
        {
            RecorderFactory.Log.Add(call);
            return Task.CompletedTask;
        }
    }
}

// The example host program: it does the host application's part for the .NET document plug-in. It composes the
// plug-in, its own example panel plug-in and the panel plug-ins in the folder given, then runs one command a line.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using NationalInstruments.Composition;
using NationalInstruments.InstrumentFramework.DotNetDocument.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

if (args.Length != 1)
{
    Console.WriteLine("usage: Example PLUGIN-FOLDER");
    return;
}
// Sends Trace output to the console, so trace lines such as plug-in discovery errors appear among
// the command outputs.
Trace.Listeners.Add(new ConsoleTraceListener());
// One container spans three catalogs: the assembly holding DotNetDocumentType, this program's
// assembly with its Echo plug-in, and the assemblies in the given folder. This lets the folder's
// plug-ins be discovered beside the built-in one.
var host = new CompositionHost(
    new AssemblyCatalog(typeof(DotNetDocumentType).Assembly),
    new AssemblyCatalog(typeof(ExamplePluginFactory).Assembly),
    new DirectoryCatalog(args[0]));
var project = new Project(host);
var hostedContent = host.GetSharedExportedValue<IDiscoverHostedContent>();
var observer = new DefinitionObserver();
DotNetDocument document = null;
string line;
// Reads one command per line until input ends. The first word picks the command, and the rest of
// the line is its argument, which may be empty.
while ((line = Console.ReadLine()) != null)
{
    // Splitting into at most two parts keeps inner spaces in the argument. For example, "new a.xml
    // Example.Echo" gives the command "new" and the text "a.xml Example.Echo".
    var words = line.Trim().Split(' ', 2);
    var text = words.Length > 1 ? words[1] : string.Empty;
    // This is null when no document is open or its first edit control is not an ExamplePlugin. In
    // that case edit, runtime and running fall through to the usage line.
    var plugin = document?.EditControls[0] as ExamplePlugin;
    try
    {
        switch (words[0])
        {
            case "plugins":
                Console.WriteLine($"{hostedContent.PluginType} ({hostedContent.ModelDefinitionType}, {hostedContent.DefinitionType})");
                foreach (var information in await hostedContent.QueryPluginInformationAsync())
                {
                    Console.WriteLine($"  {information.UniqueName}: {information.DisplayName}");
                }
                break;
            // Needs both a file and a unique name. The unique name is stored on the new definition
            // before the document is opened.
            case "new" when text.Contains(' '):
                var envoy = project.CreateItem(text.Split(' ', 2)[0], hostedContent.ModelDefinitionType);
                DotNetDefinition.UniqueNamePropertySymbol.SetValue(envoy.ReferenceDefinition, text.Split(' ', 2)[1]);
                document = Open(envoy);
                break;
            case "open" when text != string.Empty:
                document = Open(project.OpenItem(text));
                break;
            case "edit" when plugin != null:
                plugin.Session.EditTimeConfiguration = text;
                break;
            case "runtime" when plugin != null:
                plugin.Session.RunTimeConfiguration = text;
                break;
            // Only "on" or "off" is accepted; any other text prints the usage.
            case "running" when plugin != null && (text == "on" || text == "off"):
                plugin.Session.IsRunning = text == "on";
                break;
            // Undoes or redoes the definition's last transaction, such as a configuration set
            // through the session, then prints both configurations as they now stand.
            case "undo" or "redo" when document != null:
                var definition = document.DotNetDefinition;
                (words[0] == "undo" ? (Action)definition.TransactionManager.Undo : definition.TransactionManager.Redo)();
                Console.WriteLine($"edit-time '{definition.EditTimeConfiguration}', run-time '{definition.RunTimeConfiguration}'");
                break;
            case "sites" when document != null:
                // Parses each space-separated site number. A word that is not an integer throws
                // FormatException, which the catch below reports.
                document.OnSiteFilterChanged(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList());
                break;
            case "stop" when document != null:
                document.StopAllOutputs();
                break;
            case "teststand" when document != null:
                var operations = document.TestStandIntegrationOperations;
                Console.WriteLine($"step '{operations.StepName}', description '{operations.StepDescription}', text '{operations.UserInterfaceText}', run-time '{operations.RunTimeConfiguration}'");
                break;
            case "save" when document != null:
                // Saving runs the envoy's services around the write, then the written file is
                // printed as it is on disk.
                await document.Envoy.SaveAsync();
                Console.WriteLine(File.ReadAllText(document.Envoy.GetFilePath()));
                break;
            case "close" when document != null:
                Close();
                break;
            default:
                Console.WriteLine("usage: plugins | new FILE UNIQUE-NAME | open FILE | then: edit|runtime TEXT | running on|off | undo | redo | sites N ... | stop | teststand | save | close");
                break;
        }
    }
    catch (Exception exception)
    {
        // Any failing command is printed as one error line, and the loop goes on with the next
        // line.
        Console.WriteLine($"error: {exception.Message}");
    }
}

// Removes the observer before closing, so it stops hearing the definition. Clearing document makes
// the commands that need one fall through to the usage line.
void Close()
{
    document?.RemoveDotNetDefinitionObserver(observer);
    document?.Close();
    document = null;
}

// Closes any open document first, so at most one is open at a time. Then it opens the item with
// the Document presentation, prints its names, toolbar state and first edit control, and
// subscribes the console printers.
DotNetDocument Open(Envoy envoy)
{
    Close();
    var opened = (DotNetDocument)Document.Open(envoy, PanelPresentation.Document);
    var definition = opened.DotNetDefinition;
    Console.WriteLine($"{envoy.GetFilePath()}: unique name '{definition.UniqueName}', display name '{definition.DisplayName}', toolbar {opened.ShowToolBar}, shows: {opened.EditControls[0]}");
    opened.PropertyChanged += (_, e) => Console.WriteLine($"document: {e.PropertyName} changed, IsRunning {opened.IsRunning}");
    opened.AddDotNetDefinitionObserver(observer);
    return opened;
}

// Prints each change of the open document's definition.
internal sealed class DefinitionObserver : IModelObserver
{
    /// <summary>
    /// Called for each changed property of the observed definition, including changes made by undo
    /// and redo.
    /// </summary>
    public void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem) =>
        Console.WriteLine($"definition: {propertyName} changed");
}

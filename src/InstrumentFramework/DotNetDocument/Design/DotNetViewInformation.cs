using NationalInstruments.Shell;

namespace NationalInstruments.InstrumentFramework.DotNetDocument.Design
{
    /// <summary>
    /// The edit control of a document whose plug-in is installed: creating it starts the plug-in's session and shows
    /// the plug-in's user interface; closing it shuts the plug-in down.
    /// </summary>
    internal sealed class DotNetViewInformation : IDocumentEditControlInfo
    {
        private readonly SourceModel.DotNetDocument _document;

        public DotNetViewInformation(SourceModel.DotNetDocument document)
        {
            _document = document;
        }

        public object CreateEditControl()
        {
            _document.DotNetDefinition.CreatePluginSession();
            return _document.DotNetDefinition.PluginSession.UserInterface;
        }

        public void Close()
        {
            _document.DotNetDefinition.ClosePluginSession();
        }
    }
}

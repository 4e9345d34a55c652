// Stand-in for the host application's framework (NationalInstruments.Shell): documents and their edit controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.Shell
{
    public abstract class Document : IModelObserver, INotifyPropertyChanged
    {
        private List<IDocumentEditControlInfo> _editControlInfos;

        public event PropertyChangedEventHandler PropertyChanged;

        public ICompositionHost Host { get; set; }

        public Envoy Envoy { get; private set; }

        public Definition Definition => Envoy.ReferenceDefinition;

        public IReadOnlyList<object> EditControls { get; private set; }

        public virtual bool ShowToolBar => true;

        /// <summary>
        /// Opens the item's document: the document type bound to its model definition type creates it, it observes its
        /// definition, and its edit controls are created.
        /// </summary>
        public static Document Open(Envoy envoy, PanelPresentation presentation)
        {
            var documentType = envoy.Project.Host.Container.GetExports<IDocumentType, IDictionary<string, object>>()
                .First(export => Equals(export.Metadata["ModelDefinitionType"], envoy.ModelDefinitionType.Keyword)).Value;
            envoy = documentType.SelectAlternateEnvoyForDocument(envoy);
            var document = documentType.CreateDocument(envoy);
            document.Envoy = envoy;
            document.Definition.SetPanelPresentation(presentation);
            document.Definition.TransactionManager.NotificationManager.AddObserver(document.Definition, document);
            document._editControlInfos = document.CreateDefaultEditControls().ToList();
            document.EditControls = document._editControlInfos.Select(info => info.CreateEditControl()).ToList();
            return document;
        }

        public void Close()
        {
            _editControlInfos.ForEach(info => info.Close());
            Definition.TransactionManager.NotificationManager.RemoveObserver(Definition, this);
        }

        public virtual DocumentToolBarViewModel CreateToolBarViewModel() => new DocumentToolBarViewModel();

        public virtual void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem)
        {
        }

        public void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected internal abstract IEnumerable<IDocumentEditControlInfo> CreateDefaultEditControls();
    }

    public abstract class SourceFileDocument : Document
    {
    }

    public class DocumentToolBarViewModel
    {
    }

    public interface IDocumentEditControlInfo
    {
        object CreateEditControl();

        void Close();
    }

    public static class ShellUtilities
    {
        public static IEnumerable<IDocumentEditControlInfo> CreateMissingPluginErrorDocumentInformation(Document document, string pluginName) =>
            new[] { new MissingPluginErrorEditControlInfo(pluginName) };

        private sealed class MissingPluginErrorEditControlInfo(string pluginName) : IDocumentEditControlInfo
        {
            public object CreateEditControl() => $"The plug-in '{pluginName}' is not installed.";

            public void Close()
            {
            }
        }
    }

    public interface IDocumentType
    {
        Envoy SelectAlternateEnvoyForDocument(Envoy envoy);

        Document CreateDocument(Envoy envoy);
    }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportDocumentTypeAttribute : ExportAttribute
    {
        public ExportDocumentTypeAttribute(Type resourceType, string modelDefinitionType, params object[] details)
            : base(typeof(IDocumentType))
        {
            ModelDefinitionType = modelDefinitionType;
        }

        public string ModelDefinitionType { get; }
    }

    public enum UserAddableState
    {
        Never,
        Always,
    }

    public enum CodeReadiness
    {
        Release,
        Preview,
    }
}

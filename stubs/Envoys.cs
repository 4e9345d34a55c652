// Stand-in for the host application's framework (NationalInstruments.SourceModel.Envoys): project items and their services.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel.Envoys
{
    /// <summary>
    /// The host's project: it creates and opens items, each reached through its envoy.
    /// </summary>
    public sealed class Project
    {
        public Project(CompositionHost host)
        {
            Host = host;
            EnvoyManagerRootEnvoy = new Envoy(this, null, default);
        }

        public CompositionHost Host { get; }

        public Envoy EnvoyManagerRootEnvoy { get; }

        /// <summary>
        /// Creates a new item; the initialization service of its model definition type picks its definition's type.
        /// </summary>
        public Envoy CreateItem(string filePath, BindingKeyword modelDefinitionType)
        {
            var envoy = new Envoy(this, filePath, modelDefinitionType);
            var initializeEnvoy = envoy.QueryService<IInitializeEnvoy>();
            var definitionType = initializeEnvoy.InitializeItem(envoy, new List<BindingKeyword>(), new List<BindingKeyword>(), true);
            envoy.ReferenceDefinition = (Definition)Element.Create(
                Host, method => method.GetCustomAttribute<ExportDefinitionFactoryAttribute>()?.DefinitionType == definitionType.Keyword, new ElementCreateInfo(Host, false));
            initializeEnvoy.FinalizeInitialization(envoy, true);
            envoy.AttachServices(metadata => metadata.ContainsKey("BindOnLoaded"));
            return envoy;
        }

        public Envoy OpenItem(string filePath)
        {
            var file = XElement.Load(filePath);
            var envoy = new Envoy(this, filePath, (string)file.Attribute("ModelDefinitionType"));
            envoy.ReferenceDefinition = XmlPersistence.Parse(Host, file.Elements().Single());
            envoy.AttachServices(metadata => metadata.ContainsKey("BindOnLoaded"));
            return envoy;
        }
    }

    public sealed class Envoy
    {
        private readonly List<EnvoyService> _services = new List<EnvoyService>();
        private readonly string _filePath;

        internal Envoy(Project project, string filePath, BindingKeyword modelDefinitionType)
        {
            Project = project;
            _filePath = filePath;
            ModelDefinitionType = modelDefinitionType;
        }

        public Project Project { get; }

        public BindingKeyword ModelDefinitionType { get; }

        public Definition ReferenceDefinition { get; internal set; }

        public string GetFilePath() => _filePath;

        /// <summary>
        /// Gets the attached service of this type, else attaches one from a factory bound to this envoy's model
        /// definition type; null where no factory answers.
        /// </summary>
        public T QueryService<T>() where T : class =>
            _services.OfType<T>().FirstOrDefault()
            ?? AttachServices(metadata => (Type)metadata["ServiceType"] == typeof(T)).OfType<T>().FirstOrDefault();

        public async Task SaveAsync()
        {
            foreach (var service in _services.ToList())
            {
                await service.OnModelSavingAsync(this);
            }
            XmlPersistence.Save(this);
            foreach (var service in _services.ToList())
            {
                await service.OnModelSavedAsync(this);
            }
        }

        internal List<EnvoyService> AttachServices(Func<IDictionary<string, object>, bool> matches)
        {
            var services = Project.Host.Container.GetExports<EnvoyServiceFactory, IDictionary<string, object>>()
                .Where(factory => Equals(factory.Metadata["ModelDefinitionType"], ModelDefinitionType.Keyword) && matches(factory.Metadata))
                .Select(factory => factory.Value.CreateService())
                .ToList();
            foreach (var service in services)
            {
                _services.Add(service);
                service.OnAttached(this);
            }
            return services;
        }
    }

    public abstract class EnvoyService
    {
        protected internal virtual void OnAttached(Envoy associatedEnvoy)
        {
        }

        protected internal virtual Task OnModelSavingAsync(Envoy associatedEnvoy) => Task.CompletedTask;

        protected internal virtual Task OnModelSavedAsync(Envoy associatedEnvoy) => Task.CompletedTask;
    }

    public abstract class EnvoyServiceFactory
    {
        protected internal abstract EnvoyService CreateService();
    }

    public interface IInitializeEnvoy
    {
        void InitializeProject();

        BindingKeyword InitializeItem(Envoy envoy, IList<BindingKeyword> addKeywords, IList<BindingKeyword> removeKeywords, bool newDefinition);

        void FinalizeInitialization(Envoy envoy, bool newDefinition);
    }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportEnvoyServiceFactoryAttribute(Type serviceType) : ExportAttribute(typeof(EnvoyServiceFactory))
    {
        public Type ServiceType { get; } = serviceType;
    }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BindsToModelDefinitionTypeAttribute(string modelDefinitionType) : Attribute
    {
        public string ModelDefinitionType { get; } = modelDefinitionType;
    }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BindOnLoadedAttribute : Attribute
    {
        public bool BindOnLoaded => true;
    }
}

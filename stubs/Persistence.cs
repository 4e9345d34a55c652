// Stand-in for the host application's framework (NationalInstruments.SourceModel.Persistence): saving and parsing source files.
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.DynamicProperties;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.SourceModel.Persistence
{
    public sealed class PropertySerializer(Func<object, string> serialize, Func<string, object> deserialize)
    {
        public string Serialize(object value) => serialize(value);

        public object Deserialize(string text) => deserialize(text);
    }

    public static class PropertySerializers
    {
        public static readonly PropertySerializer StringSerializer = new PropertySerializer(value => (string)value, text => text);
    }

    public abstract class NamespaceSchema(Assembly assembly)
    {
        public Assembly Assembly { get; } = assembly;

        public Version Version { get; protected set; }

        public abstract string FeatureSetName { get; }

        public abstract string NamespaceName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ParsableNamespaceSchemaAttribute(string namespaceName, string version) : ExportAttribute(typeof(NamespaceSchema))
    {
        public string NamespaceName { get; } = namespaceName;

        public string Version { get; } = version;
    }

    public static class XmlPersistence
    {
        public static void Save(Envoy envoy)
        {
            var definition = envoy.ReferenceDefinition;
            var name = definition.XmlElementName;
            var element = new XElement(name, new XAttribute("Version", FindSchema(envoy.Project.Host, name.NamespaceName).Version));
            foreach (var symbol in PropertySymbol.GetSymbols(definition.GetType()))
            {
                element.Add(new XElement(name.Namespace + symbol.Name, symbol.Serializer.Serialize(symbol.GetValue(definition))));
            }
            new XElement("SourceFile", new XAttribute("ModelDefinitionType", envoy.ModelDefinitionType), element).Save(envoy.GetFilePath());
        }

        /// <summary>
        /// Parses a definition; a file written by a newer version of its schema is refused.
        /// </summary>
        public static Definition Parse(CompositionHost host, XElement element)
        {
            var schema = FindSchema(host, element.Name.NamespaceName);
            if (VersionExtensions.Parse((string)element.Attribute("Version")) > schema.Version)
            {
                throw new InvalidDataException($"The file was saved by a newer version of {schema.FeatureSetName} and cannot be opened.");
            }
            var info = new ElementCreateInfo(host, true);
            var definition = (Definition)Element.Create(host, method => method.GetCustomAttribute<XmlParserFactoryMethodAttribute>()?.ElementName == element.Name, info);
            foreach (var symbol in PropertySymbol.GetSymbols(definition.GetType()))
            {
                if (element.Element(element.Name.Namespace + symbol.Name) is XElement property)
                {
                    symbol.SetValue(definition, symbol.Serializer.Deserialize(property.Value));
                }
            }
            info.FixupRegistrar.RunPostParseFixups();
            return definition;
        }

        private static NamespaceSchema FindSchema(CompositionHost host, string namespaceName) =>
            host.Container.GetExportedValues<NamespaceSchema>().Single(schema => schema.NamespaceName == namespaceName);
    }
}

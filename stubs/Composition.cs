// Stand-in for the host application's framework (NationalInstruments.Composition): the host's MEF composition.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;

namespace NationalInstruments.Composition
{
    public interface ICompositionHost
    {
        T GetSharedExportedValue<T>();
    }

    /// <summary>
    /// A MEF container over the plug-in and panel-plug-in catalogs; it exports itself as <see cref="ICompositionHost"/>.
    /// </summary>
    public sealed class CompositionHost : ICompositionHost
    {
        public CompositionHost(params ComposablePartCatalog[] catalogs)
        {
            Container = new CompositionContainer(new AggregateCatalog(catalogs));
            Container.ComposeExportedValue<ICompositionHost>(this);
            Assemblies = catalogs.OfType<AssemblyCatalog>().Select(catalog => catalog.Assembly).ToList();
        }

        public CompositionContainer Container { get; }

        public IReadOnlyList<Assembly> Assemblies { get; }

        public T GetSharedExportedValue<T>() => Container.GetExportedValue<T>();
    }
}

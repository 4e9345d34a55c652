// Stand-in for the host application's framework (NationalInstruments.DynamicProperties).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.DynamicProperties
{
    /// <summary>
    /// A named property of a model type, read and set through its accessors and persisted through its serializer.
    /// </summary>
    public sealed class PropertySymbol
    {
        private static readonly Dictionary<Type, List<PropertySymbol>> _symbolsByType = new Dictionary<Type, List<PropertySymbol>>();
        private readonly Func<object, object> _getter;
        private readonly Action<object, object> _setter;

        public PropertySymbol(Type ownerType, string name, Func<object, object> getter, Action<object, object> setter, PropertySerializer serializer)
        {
            Name = name;
            Serializer = serializer;
            _getter = getter;
            _setter = setter;
            if (!_symbolsByType.TryGetValue(ownerType, out var symbols))
            {
                _symbolsByType[ownerType] = symbols = new List<PropertySymbol>();
            }
            symbols.Add(this);
        }

        public string Name { get; }

        public PropertySerializer Serializer { get; }

        public object GetValue(object owner) => _getter(owner);

        public void SetValue(object owner, object value) => _setter(owner, value);

        public static IReadOnlyList<PropertySymbol> GetSymbols(Type ownerType)
        {
            RuntimeHelpers.RunClassConstructor(ownerType.TypeHandle);
            return _symbolsByType.TryGetValue(ownerType, out var symbols) ? symbols : new List<PropertySymbol>();
        }
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Parses a version such as "1.0.0d0" (major, minor, fix, phase letter, build) or "1.0.0.0".
        /// </summary>
        public static Version Parse(string text) => Version.Parse(Regex.Replace(text, "[a-z]", "."));
    }
}

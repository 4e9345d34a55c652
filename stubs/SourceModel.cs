// Stand-in for the host application's framework (NationalInstruments.SourceModel): model elements and their transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DynamicProperties;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel
{
    public abstract class Element
    {
        public ICompositionHost Host { get; private set; }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public TransactionManager TransactionRecruiter => TransactionManager;

        public abstract XName XmlElementName { get; }

        protected virtual bool UsesUniqueIdentifier => false;

        /// <summary>
        /// Creates an element through the static factory method, out of the host's assemblies, that the predicate picks.
        /// </summary>
        public static Element Create(CompositionHost host, Func<MethodInfo, bool> isFactory, IElementCreateInfo info)
        {
            var factory = host.Assemblies.SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .First(isFactory);
            return (Element)factory.Invoke(null, new object[] { info });
        }

        protected static PropertySymbol ExposeStaticProperty<T>(string name, Func<T, object> getter, Action<T, object> setter, PropertySerializer serializer, object defaultValue)
            where T : Element
            => new PropertySymbol(typeof(T), name, owner => getter((T)owner), (owner, value) => setter((T)owner, value), serializer);

        protected virtual void Initialize(IElementCreateInfo info) => Host = info.Host;
    }

    public abstract class Definition : Element
    {
        public abstract BindingKeyword ModelDefinitionType { get; }
    }

    public enum TransactionHints
    {
        None,
    }

    /// <summary>
    /// Why a change is made: by the user, while loading, or by undo and redo.
    /// </summary>
    public enum TransactionPurpose
    {
        User,
        LoadFromDisk,
        Undo,
        Redo,
    }

    public interface IModelObserver
    {
        void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem);
    }

    public interface IModelNotificationManager
    {
        void AddObserver(Element element, IModelObserver observer);

        void RemoveObserver(Element element, IModelObserver observer);
    }

    public class TransactionItem(Element element, string propertyName)
    {
        public Element Element { get; } = element;

        public string PropertyName { get; } = propertyName;

        public virtual bool IsUndoable => false;

        public virtual void Apply(TransactionPurpose purpose)
        {
        }
    }

    public sealed class PropertyTransactionItem<T>(Element element, string propertyName, T oldValue, T newValue, Action<T, TransactionPurpose> setValue)
        : TransactionItem(element, propertyName)
    {
        public override bool IsUndoable => true;

        public override void Apply(TransactionPurpose purpose) => setValue(purpose == TransactionPurpose.Undo ? oldValue : newValue, purpose);
    }

    public sealed class Transaction(TransactionManager manager) : IDisposable
    {
        public List<TransactionItem> Items { get; } = new List<TransactionItem>();

        public void Commit() => manager.Commit(this);

        public void Dispose() => manager.Close(this);
    }

    /// <summary>
    /// Gathers changes into transactions that can be undone and redone. Observers hear of a change when its transaction
    /// commits, or at once when none is open.
    /// </summary>
    public sealed class TransactionManager : IModelNotificationManager
    {
        private readonly Dictionary<Element, List<IModelObserver>> _observers = new Dictionary<Element, List<IModelObserver>>();
        private readonly Stack<Transaction> _undoStack = new Stack<Transaction>();
        private readonly Stack<Transaction> _redoStack = new Stack<Transaction>();
        private Transaction _openTransaction;

        public IModelNotificationManager NotificationManager => this;

        public Transaction BeginTransaction(string name, TransactionPurpose purpose) => _openTransaction = new Transaction(this);

        public void EnlistPropertyItem<T>(Element element, string propertyName, T oldValue, T newValue, Action<T, TransactionPurpose> setValue, TransactionHints hints)
            => Enlist(new PropertyTransactionItem<T>(element, propertyName, oldValue, newValue, setValue));

        public void EnlistPropertyChanged(Element element, string propertyName) => Enlist(new TransactionItem(element, propertyName));

        public void AddObserver(Element element, IModelObserver observer)
        {
            if (!_observers.TryGetValue(element, out var observers))
            {
                _observers[element] = observers = new List<IModelObserver>();
            }
            observers.Add(observer);
        }

        public void RemoveObserver(Element element, IModelObserver observer) => _observers.GetValueOrDefault(element)?.Remove(observer);

        public void Undo() => Replay(_undoStack, _redoStack, TransactionPurpose.Undo);

        public void Redo() => Replay(_redoStack, _undoStack, TransactionPurpose.Redo);

        internal void Commit(Transaction transaction)
        {
            Close(transaction);
            if (transaction.Items.Exists(item => item.IsUndoable))
            {
                _undoStack.Push(transaction);
                _redoStack.Clear();
            }
            transaction.Items.ForEach(Notify);
        }

        internal void Close(Transaction transaction)
        {
            if (_openTransaction == transaction)
            {
                _openTransaction = null;
            }
        }

        private void Enlist(TransactionItem item)
        {
            if (_openTransaction != null)
            {
                _openTransaction.Items.Add(item);
            }
            else
            {
                Notify(item);
            }
        }

        private void Replay(Stack<Transaction> from, Stack<Transaction> to, TransactionPurpose purpose)
        {
            if (from.TryPop(out var transaction))
            {
                var items = purpose == TransactionPurpose.Undo ? Enumerable.Reverse(transaction.Items) : transaction.Items;
                foreach (var item in items)
                {
                    item.Apply(purpose);
                    Notify(item);
                }
                to.Push(transaction);
            }
        }

        private void Notify(TransactionItem item)
        {
            foreach (var observer in _observers.GetValueOrDefault(item.Element)?.ToList() ?? new List<IModelObserver>())
            {
                observer.ModelPropertyChanged(item.Element, item.PropertyName, item);
            }
        }
    }

    public interface IElementCreateInfo
    {
        ICompositionHost Host { get; }

        bool ForParse { get; }

        FixupRegistrar FixupRegistrar { get; }
    }

    public sealed class ElementCreateInfo(ICompositionHost host, bool forParse) : IElementCreateInfo
    {
        public ICompositionHost Host { get; } = host;

        public bool ForParse { get; } = forParse;

        public FixupRegistrar FixupRegistrar { get; } = new FixupRegistrar();
    }

    public sealed class FixupRegistrar
    {
        private readonly List<(Element Element, Action<Element, ICompositionHost> Fixup)> _postParseFixups = new List<(Element, Action<Element, ICompositionHost>)>();

        public void RegisterPostParseFixup(Element element, Action<Element, ICompositionHost> fixup) => _postParseFixups.Add((element, fixup));

        public void RunPostParseFixups() => _postParseFixups.ForEach(entry => entry.Fixup(entry.Element, entry.Element.Host));
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportDefinitionFactoryAttribute(string definitionType) : Attribute
    {
        public string DefinitionType { get; } = definitionType;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlParserFactoryMethodAttribute(string elementName, string namespaceName) : Attribute
    {
        public XName ElementName { get; } = XName.Get(elementName, namespaceName);
    }
}

// Stand-in for the host platform: data references, containers, user objects and their state.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.Study.Core.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;

namespace Melmedex.Study
{
    public static class Study
    {
        public const string PluginName = "Melmedex.Study.Addin.Addin:Study";
    }
}

namespace Melmedex.Core.Messaging
{
    public enum MessageType
    {
        Error,
    }
}

namespace Melmedex.Core.Messaging.MessageStorage
{
    public enum ClearMessagesOption
    {
        Input,
    }

    /// <summary>A message posted for an object.</summary>
    public class StoredMessage
    {
        public ClearMessagesOption Option { get; set; }

        public MessageType Type { get; set; }

        public string Text { get; set; }
    }
}

namespace Melmedex.Core.Messaging.Commands
{
    using Melmedex.Core.Commands;
    using Melmedex.Core.DataModel;

    public static class ClearMessagesBySourceCommand
    {
        public static void InvokeAndWait(IFullContext context, DataReference source, ClearMessagesOption option)
        {
            if (source.TryBind<UserObject>(out var userObject))
            {
                userObject.Messages.RemoveAll(message => message.Option == option);
            }
        }
    }
}

namespace Melmedex.Core.DataModel
{
    public class DataReference
    {
        private readonly object _target;

        public DataReference(object target)
        {
            _target = target;
        }

        public bool TryBind<T>(out T value)
        {
            if (_target is T bound)
            {
                value = bound;
                return true;
            }

            value = default;
            return false;
        }
    }

    /// <summary>Holds the objects of its owner's tree that are not in a container of their own, and optionally a folder on disk.</summary>
    public class DataContainer
    {
        private int WriteLocks;

        public DataContainer(UserObject owner, string folder = null)
        {
            Owner = owner;
            Folder = folder;
            ContainerReference = new DataReference(this);
        }

        public UserObject Owner { get; }

        public string Folder { get; }

        public DataReference ContainerReference { get; }

        public IEnumerable<T> GetDataObjectsByType<T>() =>
            Owner == null ? Enumerable.Empty<T>() : Owner.SelfAndDescendants().Where(o => o.Container == this).OfType<T>();

        internal IDisposable TakeWriteLock()
        {
            WriteLocks++;
            return new Release(() => WriteLocks--);
        }

        internal IDisposable TakeWriteLockIfNotHeld() => WriteLocks > 0 ? new Release(null) : TakeWriteLock();

        private sealed class Release : IDisposable
        {
            private Action _release;

            public Release(Action release) => _release = release;

            public void Dispose()
            {
                _release?.Invoke();
                _release = null;
            }
        }
    }
}

namespace Melmedex.Core.ComponentSystem
{
    using Melmedex.Core.DataModel;

    public static class ContainerLockHelper
    {
        /// <summary>Takes the container's write lock unless it is already held.</summary>
        public static IDisposable TakeWriteLockIfNecessary(DataReference containerReference)
        {
            containerReference.TryBind<DataContainer>(out var container);
            return container.TakeWriteLockIfNotHeld();
        }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    public class ExtensibleDataObject
    {
        private readonly List<object> _extensions = new List<object>();

        public void AddExtension(object extension) => _extensions.Add(extension);

        public T GetExtensionByType<T>() => _extensions.OfType<T>().FirstOrDefault();
    }
}

namespace Melmedex.Study.Core.State
{
    public enum GeneratedDataState
    {
        Invalid,
        Generated,
        GeneratedAndUpToDate,
    }

    public enum ValidationState
    {
        Valid,
        Invalid,
    }

    public class ObjectState
    {
        public GeneratedDataState GeneratedDataState { get; set; } = GeneratedDataState.Invalid;

        public ValidationState ValidationState { get; set; } = ValidationState.Valid;
    }
}

namespace Melmedex.Study.Core.Objects
{
    using Melmedex.Core.DataModel;

    public class UserObject : ExtensibleDataObject
    {
        private readonly List<UserObject> _children = new List<UserObject>();
        private DataContainer _ownContainer;
        private DataReference _reference;

        public UserObject()
        {
            DisplayText = GetType().Name;
        }

        public UserObject Parent { get; private set; }

        public IReadOnlyList<UserObject> Children => _children;

        /// <summary>Its own container when it has one, else its parent's.</summary>
        public DataContainer Container => _ownContainer ?? Parent?.Container;

        public string DisplayText { get; set; }

        public bool IsSuppressed { get; set; }

        public ObjectState GeneratedDataInfo { get; } = new ObjectState();

        public List<StoredMessage> Messages { get; } = new List<StoredMessage>();

        /// <summary>Places the child under this object, in this object's container, and returns it.</summary>
        public T Add<T>(T child) where T : UserObject
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        public UserObject GetParentForCurrentPath() => Parent;

        public DataReference GetDataReference() => _reference ?? (_reference = new DataReference(this));

        public ObjectState GetState() => GeneratedDataInfo;

        /// <summary>The nearest object on the path, this one included, that is an execution scope.</summary>
        public IExecutionScope GetExecutionScope() => SelfAndAncestors().OfType<IExecutionScope>().FirstOrDefault();

        public IEnumerable<UserObject> SelfAndAncestors()
        {
            for (var current = this; current != null; current = current.Parent)
            {
                yield return current;
            }
        }

        public IEnumerable<UserObject> SelfAndDescendants() => new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));

        protected void UseOwnContainer(string folder) => _ownContainer = new DataContainer(this, folder);

        internal void PostMessage(ClearMessagesOption option, string text) =>
            Messages.Add(new StoredMessage { Option = option, Type = MessageType.Error, Text = text });
    }
}

namespace Melmedex.Study.Core
{
    using Melmedex.Study.Core.Objects;

    public enum RecursionLevel
    {
        TopLevel,
    }

    public static class CreationFactory
    {
        public static T CreateEntity<T>(UserObject parent) where T : UserObject, new() => parent.Add(new T());

        /// <summary>Creates the user object type of that name under the parent.</summary>
        public static UserObject CreateEntity(string typeName, UserObject parent)
        {
            var type = typeof(UserObject).Assembly.GetTypes()
                .Single(t => t.Name == typeName && typeof(UserObject).IsAssignableFrom(t));
            return parent.Add((UserObject)Activator.CreateInstance(type));
        }
    }
}

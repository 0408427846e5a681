// Stand-in for the Crestron device-driver SDK (no registry serves it): the entity model that the
// driver's entities derive from and that the host reads and drives, written from those calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public interface IDriverEntityProperty
    {
        DriverEntityValue? GetValue(object owner, string id);
    }

    public interface IDriverEntityCommand
    {
        /// <summary>Parameters by id; a value is a bool, a number or a text.</summary>
        void Execute(IDictionary<string, object> parameters);
    }

    /// <summary>
    /// An entity whose [EntityProperty] getters and [EntityCommand] methods are found by reflection,
    /// beside the properties and commands that the driver adds at run time.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, KeyValuePair<object, IDriverEntityProperty>> _properties =
            new Dictionary<string, KeyValuePair<object, IDriverEntityProperty>>();
        private readonly Dictionary<string, IDriverEntityCommand> _commands = new Dictionary<string, IDriverEntityCommand>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var property in GetType().GetProperties(all))
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null) AddProperty(this, attribute.Id, new ReflectedProperty(property));
            }

            foreach (var method in GetType().GetMethods(all))
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null) AddCommand(this, attribute.Id, new ReflectedCommand(this, method));
            }
        }

        public string ControllerId { get; }

        /// <summary>Property id and its new value.</summary>
        public event Action<string, DriverEntityValue> PropertyChanged;

        /// <summary>The set of properties or commands changed.</summary>
        public event Action DefinitionChanged;

        protected EntityLock DefinitionLock { get; } = new EntityLock();

        public DriverEntityValue? GetValue(string id)
        {
            using (DefinitionLock.Enter())
            {
                KeyValuePair<object, IDriverEntityProperty> entry;
                return _properties.TryGetValue(id, out entry) ? entry.Value.GetValue(entry.Key, id) : null;
            }
        }

        public void InvokeCommand(string id, IDictionary<string, object> parameters)
        {
            var command = GetCommand(id) ?? throw new KeyNotFoundException("Unknown command '" + id + "'.");
            command.Execute(parameters ?? new Dictionary<string, object>());
        }

        protected void AddProperty(object owner, string id, IDriverEntityProperty property)
        {
            using (DefinitionLock.Enter()) _properties[id] = new KeyValuePair<object, IDriverEntityProperty>(owner, property);
        }

        protected void AddCommand(object owner, string id, IDriverEntityCommand command)
        {
            using (DefinitionLock.Enter()) _commands[id] = command;
        }

        protected void RemoveCommand(string id)
        {
            using (DefinitionLock.Enter()) _commands.Remove(id);
        }

        protected IDriverEntityCommand GetCommand(string id)
        {
            using (DefinitionLock.Enter())
            {
                IDriverEntityCommand command;
                return _commands.TryGetValue(id, out command) ? command : null;
            }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public virtual void Dispose()
        {
        }

        private sealed class ReflectedProperty : IDriverEntityProperty
        {
            private readonly PropertyInfo _property;

            public ReflectedProperty(PropertyInfo property)
            {
                _property = property;
            }

            public DriverEntityValue? GetValue(object owner, string id)
            {
                object value = _property.GetValue(owner);
                if (value is bool) return new DriverEntityValue((bool)value);
                if (value == null || value is string || value is Enum) return new DriverEntityValue(value?.ToString());
                return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
        }

        private sealed class ReflectedCommand : IDriverEntityCommand
        {
            private readonly object _owner;
            private readonly MethodInfo _method;

            public ReflectedCommand(object owner, MethodInfo method)
            {
                _owner = owner;
                _method = method;
            }

            public void Execute(IDictionary<string, object> parameters)
            {
                var arguments = _method.GetParameters().Select(p =>
                {
                    string id = p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name;
                    object value;
                    if (!parameters.TryGetValue(id, out value)) throw new ArgumentException("Missing parameter '" + id + "'.");
                    return Convert.ChangeType(value, p.ParameterType, CultureInfo.InvariantCulture);
                }).ToArray();
                try
                {
                    _method.Invoke(_owner, arguments);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }
    }

    /// <summary>A re-entrant lock taken with using (lock.Enter()).</summary>
    public sealed class EntityLock
    {
        private readonly object _gate = new object();

        public IDisposable Enter()
        {
            Monitor.Enter(_gate);
            return new Releaser(_gate);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly object _gate;

            public Releaser(object gate)
            {
                _gate = gate;
            }

            public void Dispose() => Monitor.Exit(_gate);
        }
    }

    /// <summary>The entity's UI definition: the text of the files of one folder.</summary>
    public sealed class UiDefinitionProperty : IDriverEntityProperty
    {
        private readonly string _text;

        private UiDefinitionProperty(string text)
        {
            _text = text;
        }

        public static UiDefinitionProperty LoadFromDirectoryIfExists(string folder, Action<string> logger)
        {
            if (!Directory.Exists(folder))
            {
                logger?.Invoke("No UI definition at '" + folder + "'.");
                return null;
            }

            var files = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal);
            return new UiDefinitionProperty(string.Concat(files.Select(File.ReadAllText)));
        }

        public DriverEntityValue? GetValue(object owner, string id) => new DriverEntityValue(_text);
    }

    /// <summary>Runs another command of the entity by id; an unknown id is logged.</summary>
    public abstract class ExtensionExecutor : IDriverEntityCommand
    {
        private readonly Func<string, IDriverEntityCommand> _getCommand;
        private readonly Action<string> _logger;

        protected ExtensionExecutor(Func<string, IDriverEntityCommand> getCommand, Action<string> logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public abstract void Execute(IDictionary<string, object> parameters);

        protected void Run(string id, IDictionary<string, object> parameters)
        {
            var command = string.IsNullOrEmpty(id) ? null : _getCommand(id);
            if (command == null) _logger?.Invoke(GetType().Name + ": unknown command '" + id + "'");
            else command.Execute(parameters);
        }

        protected static string Text(IDictionary<string, object> parameters, string key)
        {
            object value;
            parameters.TryGetValue(key, out value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>extension:doCommand: parameter "command" names the command; the rest are its parameters.</summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, IDriverEntityCommand> getCommand, Action<string> logger)
            : base(getCommand, logger)
        {
        }

        public override void Execute(IDictionary<string, object> parameters)
        {
            Run(Text(parameters, "command"), parameters.Where(p => p.Key != "command").ToDictionary(p => p.Key, p => p.Value));
        }
    }

    /// <summary>extension:setPropertyValue: runs "set" + the property id with its first letter upper-cased.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, IDriverEntityCommand> getCommand, Action<string> logger)
            : base(getCommand, logger)
        {
        }

        public override void Execute(IDictionary<string, object> parameters)
        {
            string id = Text(parameters, "property");
            object value;
            parameters.TryGetValue("value", out value);
            Run(id.Length == 0 ? id : "set" + char.ToUpperInvariant(id[0]) + id.Substring(1),
                new Dictionary<string, object> { { "value", value } });
        }
    }
}

// Stand-in for the Crestron Device Drivers SDK (not the SDK itself): entities reflected from
// their attributes, property and command instances, and the extension UI's executors.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition(DriverEntityValueType type)
        {
            Type = type;
        }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type) => new DriverEntityPropertyDefinition(type);

        public DriverEntityValueType Type { get; }
        public string FriendlyName { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public double? Step { get; set; }
        public string Units { get; set; }

        /// <summary>The allowed values (key, display name) of a choice; null for a free value.</summary>
        public IList<KeyValuePair<string, string>> Options { get; set; }
    }

    /// <summary>How the host presents a property; this stand-in has no panel, so it keeps none of it.</summary>
    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool programmable, bool extensionUiProperty, bool hidden)
        {
        }
    }

    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
        }

        public DriverEntityPropertyDefinition Definition { get; }

        public abstract DriverEntityValue? GetValue(object entity);
    }

    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        private readonly Func<object, DriverEntityPropertyDefinition, DriverEntityValue?> _read;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata,
            Func<object, DriverEntityPropertyDefinition, DriverEntityValue?> read)
            : base(definition, metadata)
        {
            _read = read;
        }

        public override DriverEntityValue? GetValue(object entity) => _read(entity, Definition);
    }

    /// <summary>The extension UI's XML, read from a driver data folder.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _xml;

        private UiDefinitionProperty(string xml)
            : base(DriverEntityPropertyDefinition.Create(DriverEntityValueType.Text), new DriverEntityPropertyMetadata(false, false, true))
        {
            _xml = xml;
        }

        /// <summary>Reads dir/uidefinitions/UiDefinition.xml; null when it is absent. Malformed XML throws.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverLogger initLogger)
        {
            var path = Path.Combine(directory, "uidefinitions", "UiDefinition.xml");
            if (!File.Exists(path))
                return null;
            var xml = File.ReadAllText(path);
            XDocument.Parse(xml);
            initLogger.Log("UI definition loaded: " + path);
            return new UiDefinitionProperty(xml);
        }

        public override DriverEntityValue? GetValue(object entity) => new DriverEntityValue(_xml);
    }

    public abstract class CommandInstance
    {
        protected CommandInstance(string friendlyName, DriverEntityPropertyDefinition parameter)
        {
            FriendlyName = friendlyName;
            Parameter = parameter;
        }

        public string FriendlyName { get; }

        /// <summary>The definition of the command's one parameter; null when it takes none.</summary>
        public DriverEntityPropertyDefinition Parameter { get; }

        public abstract void Execute(object entity, DriverEntityValue? parameter);
    }

    public sealed class DelegateCommandInstance : CommandInstance
    {
        private readonly Action<object, DriverEntityValue?> _execute;

        public DelegateCommandInstance(string friendlyName, DriverEntityPropertyDefinition parameter, Action<object, DriverEntityValue?> execute)
            : base(friendlyName, parameter)
        {
            _execute = execute;
        }

        public override void Execute(object entity, DriverEntityValue? parameter) => _execute(entity, parameter);
    }

    /// <summary>
    /// extension:doCommand: its parameter holds "command" (an id, or "command:" and an id) and
    /// an optional "value" that is handed to that command.
    /// </summary>
    public class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : this("Do Command", getCommand, logger)
        {
        }

        protected ExtensionDoCommandExecutor(string friendlyName, Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base(friendlyName, DriverEntityPropertyDefinition.Create(DriverEntityValueType.DeviceDictionary))
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object entity, DriverEntityValue? parameter)
        {
            var id = CommandId(parameter);
            var command = _getCommand(id);
            if (command == null)
                _logger.Log("Unknown command: " + id);
            else
                command.Execute(entity, Entry(parameter, "value"));
        }

        protected virtual string CommandId(DriverEntityValue? parameter)
        {
            var id = Entry(parameter, "command")?.GetValue<string>() ?? string.Empty;
            return id.StartsWith("command:", StringComparison.Ordinal) ? id.Substring("command:".Length) : id;
        }

        protected static DriverEntityValue? Entry(DriverEntityValue? parameter, string key)
        {
            var entries = parameter?.GetValue<IDictionary<string, DriverEntityValue?>>();
            return entries != null && entries.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>
    /// extension:setPropertyValue: its parameter holds "propertyId" and "value"; runs the
    /// property's setter command, "set" and the id with its first letter upper-cased.
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionDoCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("Set Property Value", getCommand, logger)
        {
        }

        protected override string CommandId(DriverEntityValue? parameter)
        {
            var id = Entry(parameter, "propertyId")?.GetValue<string>() ?? string.Empty;
            return id.Length == 0 ? id : "set" + char.ToUpperInvariant(id[0]) + id.Substring(1);
        }
    }

    /// <summary>
    /// An entity whose properties and commands are its members marked with EntityProperty and
    /// EntityCommand, plus those added at run time.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly ConcurrentDictionary<string, KeyValuePair<object, PropertyInstance>> _properties =
            new ConcurrentDictionary<string, KeyValuePair<object, PropertyInstance>>();
        private readonly ConcurrentDictionary<string, KeyValuePair<object, CommandInstance>> _commands =
            new ConcurrentDictionary<string, KeyValuePair<object, CommandInstance>>();
        private readonly List<ConfigurableDriverEntity> _subControllers = new List<ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;

            foreach (var property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute == null)
                    continue;
                var definition = DriverEntityPropertyDefinition.Create(attribute.Type);
                definition.FriendlyName = attribute.FriendlyName;
                AddProperty(this, attribute.Id ?? Camel(property.Name), new DelegatePropertyInstance(definition,
                    new DriverEntityPropertyMetadata(false, false, false),
                    (entity, _) => ToValue(property.GetValue(entity))));
            }

            foreach (var method in GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute == null)
                    continue;
                var parameter = method.GetParameters().FirstOrDefault();
                var type = parameter?.GetCustomAttribute<EntityParameterAttribute>()?.Type;
                AddCommand(this, attribute.Id ?? Camel(method.Name), new DelegateCommandInstance(attribute.FriendlyName,
                    type.HasValue ? DriverEntityPropertyDefinition.Create(type.Value) : null,
                    (entity, value) => Invoke(method, entity, value)));
            }
        }

        public string ControllerId { get; }

        /// <summary>For the host: a property's new value.</summary>
        public event Action<string, DriverEntityValue?> PropertyChanged;

        /// <summary>For the host: the entity's properties or commands were redefined.</summary>
        public event Action DefinitionChanged;

        /// <summary>For the host: sub-controllers added, and the ids of those removed.</summary>
        public event Action<IList<ConfigurableDriverEntity>, IList<string>> SubControllersChanged;

        public IEnumerable<string> PropertyIds => _properties.Keys.OrderBy(id => id, StringComparer.Ordinal);

        public IList<ConfigurableDriverEntity> SubControllers
        {
            get { lock (_subControllers) return _subControllers.ToList(); }
        }

        public PropertyInstance GetProperty(string id) => _properties.TryGetValue(id, out var entry) ? entry.Value : null;

        public DriverEntityValue? GetPropertyValue(string id)
            => _properties.TryGetValue(id, out var entry) ? entry.Value.GetValue(entry.Key) : null;

        public void ExecuteCommand(string id, DriverEntityValue? parameter)
        {
            if (!_commands.TryGetValue(id, out var entry))
                throw new KeyNotFoundException("Unknown command: " + id);
            entry.Value.Execute(entry.Key, parameter);
        }

        protected void AddProperty(object entity, string id, PropertyInstance property)
            => _properties[id] = new KeyValuePair<object, PropertyInstance>(entity, property);

        protected void AddCommand(object entity, string id, CommandInstance command)
            => _commands[id] = new KeyValuePair<object, CommandInstance>(entity, command);

        protected void RemoveCommand(string id) => _commands.TryRemove(id, out _);

        protected CommandInstance GetCommand(string id) => _commands.TryGetValue(id, out var entry) ? entry.Value : null;

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) => PropertyChanged?.Invoke(id, value);

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke();

        protected void UpdateSubControllers(IList<ConfigurableDriverEntity> added, IList<string> removedIds)
        {
            lock (_subControllers)
            {
                _subControllers.RemoveAll(c => removedIds.Contains(c.ControllerId));
                _subControllers.AddRange(added);
            }

            SubControllersChanged?.Invoke(added, removedIds);
        }

        /// <summary>A dictionary property's value: each entry's EntityProperty members by id.</summary>
        protected static DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
            => ToValue(entries).Value;

        public virtual void Dispose()
        {
        }

        private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);

        private static void Invoke(MethodInfo method, object entity, DriverEntityValue? value)
        {
            var parameters = method.GetParameters();
            if (parameters.Length > 0 && !value.HasValue)
                throw new ArgumentException("Command " + method.Name + " needs a value.");
            var arguments = parameters.Select(p => Convert.ChangeType(value.Value.Raw, p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            try
            {
                method.Invoke(entity, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private static DriverEntityValue? ToValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case bool b:
                    return new DriverEntityValue(b);
                case string s:
                    return new DriverEntityValue(s);
                case Enum e:
                    return new DriverEntityValue(e.ToString());
                case int i:
                    return new DriverEntityValue((long)i);
                case long l:
                    return new DriverEntityValue(l);
                case double d:
                    return new DriverEntityValue(d);
                case IDictionary dictionary:
                    return new DriverEntityValue(dictionary.Keys.Cast<object>()
                        .ToDictionary(k => Convert.ToString(k, CultureInfo.InvariantCulture), k => ToValue(dictionary[k])));
            }

            return new DriverEntityValue(value.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<EntityPropertyAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<EntityPropertyAttribute>().Id ?? Camel(p.Name), p => ToValue(p.GetValue(value))));
        }
    }

    /// <summary>An entity as the host routes to it: its controller id and its configuration, if any.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            Configuration = configuration;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController Configuration { get; }
    }
}

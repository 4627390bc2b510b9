// Stand-in for the Crestron Device Drivers SDK (not the SDK itself): the entry point that the
// host calls, the driver's resources and manifest, data-driven configuration, and the device
// controller that routes the host's calls by controller id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>Names the driver assembly's entry point class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class DriverAssemblyEntryPointAttribute : Attribute
    {
        public DriverAssemblyEntryPointAttribute(Type entryPointType)
        {
            EntryPointType = entryPointType;
        }

        public Type EntryPointType { get; }
    }

    /// <summary>What the host calls to create the driver.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>Where the host's log lines go.</summary>
    public sealed class DriverLogger
    {
        private readonly Action<string> _write;

        public DriverLogger(Action<string> write)
        {
            _write = write;
        }

        public void Log(string message) => _write(message);
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath, DriverLogger logger)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        /// <summary>This installation of the driver.</summary>
        public string DriverId { get; }

        /// <summary>The folder of the driver's files, such as its UI definitions.</summary>
        public string DriverDataDirectoryPath { get; }

        public DriverLogger Logger { get; }
    }

    /// <summary>The driver's manifest, embedded as JSON in its assembly, and its loggers.</summary>
    public sealed class DriverImplementationResources
    {
        private readonly JObject _manifest;

        private DriverImplementationResources(JObject manifest, DriverLogger logger)
        {
            _manifest = manifest;
            Logger = logger;
            InitLogger = logger;
        }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type)
        {
            var assembly = type.Assembly;
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".json", StringComparison.Ordinal))
                       ?? throw new InvalidOperationException("No manifest embedded in " + assembly.GetName().Name + ".");
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                return new DriverImplementationResources(JObject.Parse(reader.ReadToEnd()), args.Logger);
        }

        public DriverLogger Logger { get; }
        public DriverLogger InitLogger { get; }

        /// <summary>The ids of the manifest's configuration items.</summary>
        public IList<string> ConfigurationItemIds
            => (_manifest["configuration"]?["items"] as JArray ?? new JArray()).Select(i => (string)i["id"]).ToList();
    }

    /// <summary>Why a configuration was refused: an error text per item id, and a message.</summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errorsById, string message)
        {
            ErrorsById = errorsById;
            Message = message;
        }

        public IDictionary<string, string> ErrorsById { get; }
        public string Message { get; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId, IList<string> itemIds)
        {
            ControllerId = controllerId;
            ItemIds = itemIds;
        }

        public static DataDrivenConfigurationControllerArgs FromResources(
            DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
            => new DataDrivenConfigurationControllerArgs(controllerId, resources.ConfigurationItemIds);

        public string ControllerId { get; }
        public IList<string> ItemIds { get; }
    }

    /// <summary>Configuration through the items that the manifest declares.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            ApplyAll,
            ApplyStep,
            ClearValues
        }

        private readonly DataDrivenConfigurationControllerArgs _args;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            _args = args;
        }

        /// <summary>Refuses items that the manifest does not declare; null when applied.</summary>
        public ConfigurationItemErrors Apply(ApplyConfigurationAction action, string step, IDictionary<string, DriverEntityValue?> values)
        {
            var unknown = values.Keys.Where(id => !_args.ItemIds.Contains(id)).ToDictionary(id => id, id => "Unknown item");
            if (unknown.Count > 0)
                return new ConfigurationItemErrors(unknown, "Unknown configuration items: " + string.Join(", ", unknown.Keys));
            return ApplyConfiguration(action, step, values);
        }

        protected abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string step, IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <param name="validate">Optional; this stand-in does not call it (the driver passes null).</param>
        /// <param name="applied">Optional; this stand-in does not call it (the driver passes null).</param>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Func<IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> validate, Action applied)
            : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string step, IDictionary<string, DriverEntityValue?> values)
            => _apply(action, step, values);
    }

    /// <summary>What the host holds of a driver: properties, commands and configuration by controller id.</summary>
    public abstract class DriverController : IDisposable
    {
        /// <summary>The controller id of the driver's root entity.</summary>
        public const string RootControllerId = "root";

        /// <summary>A property's new value: controller id, property id, value.</summary>
        public event Action<string, string, DriverEntityValue?> PropertyChanged;

        /// <summary>A controller's definitions changed: its id.</summary>
        public event Action<string> DefinitionChanged;

        public abstract IEnumerable<string> ControllerIds { get; }
        public abstract IEnumerable<string> GetPropertyIds(string controllerId);
        public abstract PropertyInstance GetProperty(string controllerId, string propertyId);
        public abstract DriverEntityValue? GetPropertyValue(string controllerId, string propertyId);
        public abstract void ExecuteCommand(string controllerId, string commandId, DriverEntityValue? parameter);
        public abstract ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values);
        public abstract void Dispose();

        protected void RaisePropertyChanged(string controllerId, string propertyId, DriverEntityValue? value)
            => PropertyChanged?.Invoke(controllerId, propertyId, value);

        protected void RaiseDefinitionChanged(string controllerId) => DefinitionChanged?.Invoke(controllerId);
    }

    /// <summary>Routes the host's calls to the root entity or to one of its sub-controllers.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;
        private readonly ConcurrentDictionary<string, ConfigurableDriverEntity> _entities = new ConcurrentDictionary<string, ConfigurableDriverEntity>();

        /// <param name="subControllers">Optional; this stand-in does not read it (the driver passes null).</param>
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, IEnumerable<ConfigurableDriverEntity> subControllers)
        {
            _root = root;
            Attach(root);
            foreach (var entity in root.Entity.SubControllers)
                Attach(entity);
            root.Entity.SubControllersChanged += (added, removedIds) =>
            {
                foreach (var id in removedIds)
                    _entities.TryRemove(id, out _);
                foreach (var entity in added)
                    Attach(entity);
            };
        }

        public override IEnumerable<string> ControllerIds => _entities.Keys.OrderBy(id => id, StringComparer.Ordinal);

        public override IEnumerable<string> GetPropertyIds(string controllerId) => Find(controllerId).PropertyIds;

        public override PropertyInstance GetProperty(string controllerId, string propertyId) => Find(controllerId).GetProperty(propertyId);

        public override DriverEntityValue? GetPropertyValue(string controllerId, string propertyId) => Find(controllerId).GetPropertyValue(propertyId);

        public override void ExecuteCommand(string controllerId, string commandId, DriverEntityValue? parameter)
            => Find(controllerId).ExecuteCommand(commandId, parameter);

        public override ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values)
            => _root.Configuration.Apply(action, null, values);

        public override void Dispose() => _root.Entity.Dispose();

        private void Attach(ConfigurableDriverEntity entity)
        {
            _entities[entity.ControllerId] = entity;
            entity.Entity.PropertyChanged += (id, value) => RaisePropertyChanged(entity.ControllerId, id, value);
            entity.Entity.DefinitionChanged += () => RaiseDefinitionChanged(entity.ControllerId);
        }

        private ReflectedAttributeDriverEntity Find(string controllerId)
            => _entities.TryGetValue(controllerId, out var entity) ? entity.Entity : throw new KeyNotFoundException("Unknown controller: " + controllerId);
    }
}

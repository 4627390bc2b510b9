using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>
    /// Entity model type for one AAT output zone, returned by the platform driver when it
    /// enumerates its devices.
    /// </summary>
    [EntityDataType(Id = "platform:ManagedDevice")]
    public sealed class PlatformManagedDevice
    {
        /// <summary>
        /// All values are fixed at construction. The setters are private and only assigned here.
        /// </summary>
        public PlatformManagedDevice(
            DeviceUxCategory uxCategory, string name, string manufacturer, string model, string serialNumber)
        {
            // The category decides how the device appears in the selection list. The other four
            // fields are shown as given.
            UxCategory   = uxCategory;
            Name         = name;
            Manufacturer = manufacturer;
            Model        = model;
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// How the device is presented in the device selection list.
        /// </summary>
        [EntityProperty]
        public DeviceUxCategory UxCategory { get; private set; }

        [EntityProperty]
        public string Name { get; private set; }

        [EntityProperty]
        public string Manufacturer { get; private set; }

        [EntityProperty]
        public string Model { get; private set; }

        [EntityProperty]
        public string SerialNumber { get; private set; }
    }
}

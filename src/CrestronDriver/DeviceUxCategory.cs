using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>How a managed device is presented in the host's device selection list.</summary>
    [EntityDataType(Id = "crestron:DeviceUxCategory")]
    public enum DeviceUxCategory
    {
        /// <summary>An audio zone.</summary>
        Audio
    }
}

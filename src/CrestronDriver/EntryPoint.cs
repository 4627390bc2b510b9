/*
 * Creates the driver when the Crestron host loads this assembly: it gathers the SDK resources for
 * the assembly, builds the platform entity, pairs it with its configuration controller and returns
 * both wrapped in a DispatchingDeviceController.
 */
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

[assembly: DriverAssemblyEntryPoint(typeof(EvvoNia.AAT.CrestronDriver.EntryPoint))]

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>The class that the Crestron host calls to create the driver.</summary>
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
            var platform = new AatPlatformDriver(args, resources);
            var entity = new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController);
            return new DispatchingDeviceController(entity, args, null);
        }
    }
}

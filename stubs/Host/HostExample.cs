// Example of the Crestron Home host's part, which these machines lack; not the host itself.
// It loads the driver through its entry point attribute, starts the multiroom and licence-server
// stand-ins, prints every notification, and runs the commands typed on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

namespace EvvoNia.AAT.Stubs
{
    public static class HostExample
    {
        private const string Usage = "commands: config key=value ... | do <controllerId> <commandId> [value] | "
            + "set <controllerId> <propertyId> <value> | get <controllerId> [propertyId] | devices | quit";

        public static void Main()
        {
            var assembly = Assembly.Load("EvvoNia.AAT.CrestronDriver");
            var entryPoint = (DriverAssemblyEntryPoint)Activator.CreateInstance(
                assembly.GetCustomAttribute<DriverAssemblyEntryPointAttribute>().EntryPointType);

            using (var device = new MultiroomStandIn())
            using (var license = new LicenseServerStandIn())
            {
                Console.WriteLine("multiroom stand-in: 127.0.0.1 port " + device.Port);
                Console.WriteLine("licence server stand-in: " + license.Address);

                var driver = entryPoint.CreateDriverControllerInstance(new DriverControllerCreationArgs("host-example",
                    Path.GetDirectoryName(assembly.Location), new DriverLogger(m => Console.WriteLine("log: " + m))));
                driver.PropertyChanged += (controllerId, propertyId, value) => Console.WriteLine($"{controllerId} {propertyId} = {value}");
                driver.DefinitionChanged += controllerId => Console.WriteLine(controllerId + ": definition changed");
                Console.WriteLine(Usage);

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Run(driver, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message);
                    }
                }

                driver.Dispose();
            }
        }

        private static void Run(DriverController driver, string[] words)
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    return;
                case "config":
                    var errors = driver.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAll,
                        words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => (DriverEntityValue?)Value(p.Length > 1 ? p[1] : "")));
                    Console.WriteLine(errors == null ? "configuration applied"
                        : errors.Message + string.Concat(errors.ErrorsById.Select(e => $"\n  {e.Key}: {e.Value}")));
                    return;
                case "do":
                    driver.ExecuteCommand(words[1], "extension:doCommand", Entries(("command", Value(words[2])),
                        ("value", words.Length > 3 ? Value(words[3]) : (DriverEntityValue?)null)));
                    return;
                case "set":
                    driver.ExecuteCommand(words[1], "extension:setPropertyValue", Entries(("propertyId", Value(words[2])), ("value", Value(words[3]))));
                    return;
                case "get":
                    foreach (var id in words.Length > 2 ? new[] { words[2] } : driver.GetPropertyIds(words[1]))
                        Console.WriteLine($"{words[1]} {id} = {driver.GetPropertyValue(words[1], id)}");
                    return;
                case "devices":
                    var devices = driver.GetPropertyValue(DriverController.RootControllerId, "platform:managedDevices").Value;
                    foreach (var device in devices.GetValue<IDictionary<string, DriverEntityValue?>>())
                        Console.WriteLine($"{device.Key}: {device.Value}");
                    return;
                default:
                    Console.WriteLine(Usage);
                    return;
            }
        }

        /// <summary>A typed word as a value: true or false, a number, or text.</summary>
        private static DriverEntityValue Value(string word)
        {
            if (bool.TryParse(word, out var flag))
                return new DriverEntityValue(flag);
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? new DriverEntityValue(number)
                : new DriverEntityValue(word);
        }

        private static DriverEntityValue Entries(params (string Key, DriverEntityValue? Value)[] entries)
            => new DriverEntityValue(entries.ToDictionary(e => e.Key, e => e.Value));
    }
}

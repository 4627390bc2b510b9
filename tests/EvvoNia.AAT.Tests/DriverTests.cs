/*
 * Runs the driver the way a host would and drives it against a MultiroomStandIn. It is created
 * through EntryPoint, with its log and its definition-change events collected into queues.
 * Settings go through ApplyConfiguration as a dictionary of entity values, and a null error result
 * means they were accepted. Connect adds the device's address and port and waits until the root
 * device status shows that the unit was identified. Results are read back as strings from
 * GetPropertyValue on the root controller or on zone1 to zone6.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.AAT.CrestronDriver;
using EvvoNia.AAT.Stubs;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace EvvoNia.AAT.Tests
{
    /// <summary>The driver as the host runs it: created through its entry point, against the multiroom stand-in.</summary>
    public sealed class DriverTests : IDisposable
    {
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _definitionChanges = new ConcurrentQueue<string>();
        private readonly MultiroomStandIn _device = new MultiroomStandIn();
        private readonly DriverController _driver;

        public DriverTests()
        {
            // "test-driver" is the driver id; the licence test expects it in the request it sends
            // to the licence server.
            _driver = new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(
                "test-driver", AppContext.BaseDirectory, new DriverLogger(_log.Enqueue)));
            // Records the id of every controller whose definition changed, for example after an
            // input is renamed.
            _driver.DefinitionChanged += _definitionChanges.Enqueue;
        }

        public void Dispose()
        {
            _driver.Dispose();
            _device.Dispose();
        }

        private ConfigurationItemErrors Configure(params (string Id, object Value)[] items)
        {
            // Values of type long become numeric entity values and all other values are cast to
            // string, so an int or a double here would throw an InvalidCastException.
            return _driver.ApplyConfiguration(Action.ApplyAll, items.ToDictionary(i => i.Id,
                i => (DriverEntityValue?)(i.Value is long n ? new DriverEntityValue(n) : new DriverEntityValue((string)i.Value))));
        }

        private void Connect(params (string Id, object Value)[] items)
        {
            // The port is passed as a long so it goes in as a number; a null error result means
            // the whole configuration was accepted.
            Assert.Null(Configure(items.Concat(new (string, object)[] { ("ipAddress", "127.0.0.1"), ("port", (long)_device.Port) }).ToArray()));
            // Before identification deviceStatus is just "PMR"; the poll relies on the identified
            // status containing the word firmware.
            Poll.Until(() => Get("root", "deviceStatus").Contains("firmware"), "the multiroom identified");
        }

        private string Get(string controllerId, string propertyId)
            => _driver.GetPropertyValue(controllerId, propertyId)?.ToString();

        [Fact]
        public void ConfiguredDriverShowsZonesWithTheMultiroomState()
        {
            _device.Zones[1].Input = 3;
            _device.Zones[1].Volume = 74;
            _device.Zones[1].Bass = 10;
            _device.Zones[1].Balance = 8;

            // A ceiling of 50 % is device level 74, so the zone is at its top.
            Connect(("zone2Name", "Sala"), ("input3Name", "TV"), ("zone2MaxVolume", 50L));

            // One root controller and one controller for each of the six zones, in this order.
            Assert.Equal(new[] { "root", "zone1", "zone2", "zone3", "zone4", "zone5", "zone6" }, _driver.ControllerIds);
            var devices = _driver.GetPropertyValue("root", "platform:managedDevices").Value
                .GetValue<IDictionary<string, DriverEntityValue?>>();
            Assert.Equal(6, devices.Count);
            // The zone's configured name "Sala" becomes the device name, and the zone id serves as
            // its serial number.
            Assert.Equal("{uxCategory: Audio, name: Sala, manufacturer: AAT, model: PMR, serialNumber: zone2}", devices["zone2"].ToString());

            Poll.Until(() => Get("zone2", "volume") == "100", "zone 2 volume");
            // The expected values show how device levels are centred: bass 10 minus the 7 midpoint
            // gives 3, treble 7 gives 0, and balance 8 minus the 10 midpoint gives -2.
            Assert.Equal(("3", "3", "0", "-2"), (Get("zone2", "input"), Get("zone2", "bass"), Get("zone2", "treble"), Get("zone2", "balance")));
            // The tile combines the configured name of input 3 with the volume in percent.
            Assert.Equal("TV • 100%", Get("zone2", "tileStatus"));
            Assert.Equal("Sala", Get("zone2", "deviceLabel"));
        }

        [Fact]
        public void StatusLinesFollowTheConnection()
        {
            // The defaults before any configuration are the Portuguese texts: no IP address yet,
            // commands blocked, and power unknown ("-").
            Assert.Equal("Informe o IP do multiroom, comandos bloqueados (licença)", Get("root", "connectionStatus"));
            Assert.Equal("PMR", Get("root", "deviceStatus"));
            Assert.Equal("-", Get("root", "powerStatus"));

            _device.Firmware = "V1.10";
            _device.Zones[0].Muted = true;
            Connect(("language", "en"));

            // No licence server is configured, so commands stay blocked even while connected.
            Assert.Equal("Connected, commands blocked (license)", Get("root", "connectionStatus"));
            Assert.Equal("Old firmware (1.10): update to 1.13 or later", Get("root", "deviceStatus"));
            Assert.Equal("On", Get("root", "powerStatus"));
            // Six zones with zone 1 muted give 5 zones on.
            Assert.Equal("5 zones on", Get("root", "multiroomStatus"));
            Assert.Equal("True", Get("zone1", "onlineIndicator:isOnline"));
        }

        [Fact]
        public void LanguageChangesTheCaptions()
        {
            Assert.Equal("Conexão", Get("root", "lblConnection"));
            // A language-only configuration is accepted even without an IP address.
            Assert.Null(Configure(("language", "en")));
            Assert.Equal("Connection", Get("root", "lblConnection"));
            Assert.Equal("Bass", Get("zone1", "lblBass"));
            Assert.Equal("Zone 1", Get("zone1", "deviceLabel"));
            Assert.Null(Configure(("language", "pt")));
            Assert.Equal("Graves", Get("zone1", "lblBass"));
        }

        [Fact]
        public void InputNamesRebuildTheSelector()
        {
            Assert.Null(Configure(("input2Name", "Tuner")));

            var options = _driver.GetProperty("zone4", "input").Definition.Options;
            // Options are ordered by input number with the number as key, so index 1 is input 2.
            Assert.Equal(new KeyValuePair<string, string>("2", "Tuner"), options[1]);
            // An input with no configured name gets the default caption "Entrada" plus its number.
            Assert.Equal("Entrada 8", options[7].Value);
            // Renaming an input changes the zone's input selector, so the driver reports a
            // definition change for the zone.
            Assert.Contains("zone4", _definitionChanges);
        }

        [Fact]
        public void ResetAsksForConfirmationFirst()
        {
            Connect();
            _driver.ExecuteCommand("root", "reset", null);
            Assert.Equal("Toque de novo em 10 s para confirmar", Get("root", "actionStatus"));
            // The first reset only arms a 10 s confirmation, so no RESET reaches the device.
            Assert.DoesNotContain("RESET", _device.Received);
        }

        [Fact]
        public void UnlicensedZoneCommandsAreDroppedAndTheZoneReasserts()
        {
            Connect();
            var notified = new ConcurrentQueue<string>();
            _driver.PropertyChanged += (controller, property, value) => notified.Enqueue(controller + " " + property + " = " + value);

            // 80.0 goes in as a double, so Parameter turns it into a numeric value.
            _driver.ExecuteCommand("zone3", "extension:setPropertyValue", Parameter(("propertyId", "volume"), ("value", 80.0)));
            _driver.ExecuteCommand("zone3", "extension:doCommand", Parameter(("command", "command:turnOff")));
            _driver.ExecuteCommand("root", "extension:doCommand", Parameter(("command", "allZonesOff")));

            // The refused volume change is answered by republishing the current volume, not 80, so
            // the interface snaps back.
            Assert.Contains("zone3 volume = " + Get("zone3", "volume"), notified);
            Assert.Contains("zone3 isOn = True", notified);
            Assert.Contains("Comando ignorado (licença)", _log);
            // Refused commands leave actionStatus empty.
            Assert.Equal("", Get("root", "actionStatus"));
            Assert.DoesNotContain(_device.Received, c => c.StartsWith("MUTEON") || c.StartsWith("VOLSET"));
        }

        [Fact]
        public void TheLicenceServersRefusalLeavesCommandsBlocked()
        {
            using (var server = new LicenseServerStandIn())
            {
                Connect(("licenseServer", server.Address));
                Poll.Until(() => _log.Any(l => l.StartsWith("Licença recusada pelo servidor: 403")), "the refusal");
                // Exactly one request is made, and it carries the driver id from the creation
                // arguments.
                Assert.Equal(new[] { "GET /license?driverId=test-driver HTTP/1.1" }, server.Requests);
                // After a 403 refusal, commands stay blocked.
                Assert.EndsWith("comandos bloqueados (licença)", Get("root", "connectionStatus"));
            }
        }

        [Fact]
        public void WithoutALicenceServerNothingIsAsked()
        {
            // An empty server address means no licence server.
            Assert.Null(Configure(("licenseServer", "")));
            _driver.ExecuteCommand("root", "extension:doCommand", Parameter(("command", "checkLicense")));
            // Two log lines are expected, one for the check started by the configuration and one
            // for the checkLicense command.
            Poll.Until(() => _log.Count(l => l.Contains("servidor de licença não configurado")) == 2, "both checks");
            Assert.DoesNotContain(_log, l => l.StartsWith("Licença recusada") || l.StartsWith("Falha ao verificar"));
        }

        private static DriverEntityValue Parameter(params (string Key, object Value)[] entries)
        {
            // Doubles become numeric values and all other values are cast to string.
            return new DriverEntityValue(entries.ToDictionary(e => e.Key,
                e => (DriverEntityValue?)(e.Value is double d ? new DriverEntityValue(d) : new DriverEntityValue((string)e.Value))));
        }
    }
}

/*
 * Exposes an AAT multiroom system to a Crestron host as the root entity. It builds an
 * AatController and one AatZoneEntity per zone, handed to the host as sub-controllers, plus status
 * text properties that the host reads by id. Configuration comes in through ApplyConfiguration,
 * which sets the language, zone and input names, per-zone volume caps, the licence server and the
 * network endpoint. Controller events flow back as zone re-applies and status notifications.
 * IsLicensed is the controller's CommandsAllowed check, and it turns true only after
 * CheckLicenseAsync gets a positive answer from the configured server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.AAT.Core;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>
    /// The gateway entity: owns the connection to the multiroom, its zones as sub-controllers,
    /// the configuration and the platform's status page.
    /// </summary>
    internal sealed class AatPlatformDriver : ReflectedAttributeDriverEntity
    {
        /// <summary>A second reset tap within this window restarts the multiroom.</summary>
        private static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(10);

        /// <summary>How long the licence server may take to answer.</summary>
        private static readonly TimeSpan LicenseTimeout = TimeSpan.FromSeconds(10);

        /// <summary>The status lines, re-sent together when the connection, the device or the language changes.</summary>
        private static readonly string[] StatusIds =
        {
            "onlineIndicator:isOnline", "readyIndicator:isReady", "connectionStatus", "deviceStatus",
            "powerStatus", "multiroomStatus", "actionStatus"
        };

        /// <summary>
        /// Indexed by zone number minus one. The constructor fills every slot before any controller
        /// event handler is attached, so handlers never meet an empty slot.
        /// </summary>
        private readonly AatZoneEntity[] _zones = new AatZoneEntity[AatController.ZoneCount];
        /// <summary>
        /// Configured names, indexed by zone minus one. A null or empty entry makes ZoneName fall
        /// back to the current language's default name.
        /// </summary>
        private readonly string[] _zoneNames = new string[AatController.ZoneCount];
        /// <summary>
        /// Configured input names, indexed by input minus one. Like the zone names, an empty entry
        /// falls back to the language default in InputName.
        /// </summary>
        private readonly string[] _inputNames = new string[AatController.InputCount];

        private readonly DriverLogger _logger;
        private readonly string _driverId;

        /// <summary>
        /// False until the constructor's last step and false again from Dispose on; reported to the
        /// host as readyIndicator:isReady.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Empty until configured. CheckLicenseAsync treats a blank value as "not configured" and
        /// leaves the driver unlicensed.
        /// </summary>
        private string _licenseServer = string.Empty;
        /// <summary>
        /// Volatile because CheckLicenseAsync writes it from a thread-pool thread, while other
        /// threads read it through IsLicensed.
        /// </summary>
        private volatile bool _licensed;
        /// <summary>When the first reset tap came; null when none is waiting for confirmation.</summary>
        private DateTime? _resetTap;

        /// <summary>
        /// The order of steps matters. The controller must exist before the commands and zones use
        /// it. The zones must be built before UpdateManagedDevices and UpdateSubControllers read
        /// _zones. The controller's events are subscribed only after every zone exists.
        /// </summary>
        public AatPlatformDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(DriverController.RootControllerId)
        {
            _logger = resources.Logger;
            _driverId = args.DriverId;
            Controller = new AatController(resources.Logger.Log);
            // Every user command asks the licence first.
            Controller.CommandsAllowed = () => IsLicensed;

            // Configuration values reach this entity only through ApplyConfiguration, which this
            // controller calls back.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId), ApplyConfiguration, null, null);

            // When the loader gives null, the constructor throws, so the driver never comes up
            // without a UI definition in its data folder.
            AddProperty(this, "extension:uiDefinition",
                UiDefinitionProperty.LoadFromDirectoryIfExists(args.DriverDataDirectoryPath, resources.InitLogger)
                ?? throw new InvalidOperationException("UiDefinition not found at '" + args.DriverDataDirectoryPath + "'."));
            // Both extension executors find their target through GetCommand, so they reach the
            // same commands registered on this entity.
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
            // Labels are read through a delegate, so they follow Strings after a language change
            // rather than keeping the language in force at registration.
            LabelProperties.Register((id, p) => AddProperty(this, id, p), () => Strings);

            // Zone numbers are 1-based: zone 3 gets the controller id "zone3" and is stored in
            // _zones[2].
            for (var zone = 1; zone <= AatController.ZoneCount; zone++)
                _zones[zone - 1] = new AatZoneEntity("zone" + zone.ToString(CultureInfo.InvariantCulture), zone, this,
                    resources, args.DriverDataDirectoryPath);
            // Publishes the device list as soon as the zones exist; while Controller.Model is
            // empty, the list carries the fallback model name.
            UpdateManagedDevices();

            // The zones are handed to the host as sub-controllers, then started.
            UpdateSubControllers(_zones.Select(z => new ConfigurableDriverEntity(z.ControllerId, z, null)).ToList(), new string[0]);
            foreach (var zone in _zones)
                zone.Start();

            // ZoneChanged passes a 1-based zone number. Only that zone is re-applied, and the
            // count of zones that are on is re-sent.
            Controller.ZoneChanged += zone =>
            {
                _zones[zone - 1].Apply();
                NotifyPropertyChanged("multiroomStatus", new DriverEntityValue(MultiroomStatus));
            };
            // A connection state change re-sends every platform status line and pushes the online
            // flag to each zone.
            Controller.StateChanged += () =>
            {
                UpdateStatus();
                foreach (var zone in _zones)
                    zone.SetOnline(Controller.IsOnline);
            };
            // A new device identity changes the status text and the model shown on every managed
            // device.
            Controller.DeviceChanged += () =>
            {
                UpdateStatus();
                UpdateManagedDevices();
            };

            _ready = true;
        }

        public AatController Controller { get; }

        public DataDrivenConfigurationController ConfigurationController { get; }

        /// <summary>The language of every label and status text; Portuguese until configured.</summary>
        public Strings Strings { get; private set; } = Strings.Portuguese;

        /// <summary>Whether commands may reach the multiroom: only once the licence server said yes.</summary>
        public bool IsLicensed => _licensed;

        /// <summary>
        /// zone is 1-based; 0 or a value above ZoneCount throws IndexOutOfRangeException. For
        /// example, with no name configured for zone 2 this returns Strings.DefaultZoneName(2).
        /// </summary>
        public string ZoneName(int zone)
            => string.IsNullOrEmpty(_zoneNames[zone - 1]) ? Strings.DefaultZoneName(zone) : _zoneNames[zone - 1];

        /// <summary>
        /// input is 1-based, from 1 to InputCount. An unset name gives
        /// Strings.DefaultInputName(input).
        /// </summary>
        public string InputName(int input)
            => string.IsNullOrEmpty(_inputNames[input - 1]) ? Strings.DefaultInputName(input) : _inputNames[input - 1];

        // ------------------------------------------------------------------ status

        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.DeviceDictionary, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline => Controller.IsOnline;

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady => _ready;

        [EntityProperty(Id = "connectionStatus", FriendlyName = "Connection", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ConnectionStatus
        {
            get
            {
                string text;
                // Any state other than the three named ones is explained by the last error or the
                // retry countdown.
                switch (Controller.State)
                {
                    case AatState.NotConfigured:
                        text = Strings.NotConfigured;
                        break;
                    case AatState.Connecting:
                        text = Strings.Connecting;
                        break;
                    case AatState.Online:
                        text = Strings.Connected;
                        break;
                    default:
                        // The exact error "no answer" takes precedence over the countdown. With
                        // any other error, RetrySeconds 5 shows RetryIn(5), and 0 shows plain
                        // Disconnected.
                        text = Controller.LastError == "no answer" ? Strings.NoAnswer
                            : Controller.RetrySeconds > 0 ? Strings.RetryIn(Controller.RetrySeconds)
                            : Strings.Disconnected;
                        break;
                }

                // While unlicensed, every connection text gets a suffix, for example Connected
                // followed by ", " and CommandsBlocked.
                return IsLicensed ? text : text + ", " + Strings.CommandsBlocked;
            }
        }

        /// <summary>
        /// When the firmware is outdated, that message replaces the model line entirely.
        /// </summary>
        [EntityProperty(Id = "deviceStatus", FriendlyName = "Device", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus => Controller.FirmwareOutdated
            ? Strings.FirmwareOutdated(Controller.Firmware)
            : Strings.Device(Controller.Model, Controller.Firmware);

        [EntityProperty(Id = "powerStatus", FriendlyName = "Power", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string PowerStatus => Strings.PowerStatus(Controller.Powered);

        [EntityProperty(Id = "multiroomStatus", FriendlyName = "Multiroom", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string MultiroomStatus => Strings.ZonesOn(Controller.ZonesOn);

        /// <summary>The outcome of the last platform command.</summary>
        [EntityProperty(Id = "actionStatus", FriendlyName = "Action", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ActionStatus { get; private set; } = string.Empty;

        // ------------------------------------------------------------------ commands

        [EntityCommand(Id = "powerOn", FriendlyName = "Multiroom On")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOn() => Finish(Controller.PowerOn());

        /// <summary>
        /// The controller's PowerOn and PowerOff return whether the command was sent, and Finish
        /// shows Done only when it was.
        /// </summary>
        [EntityCommand(Id = "powerOff", FriendlyName = "Multiroom Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOff() => Finish(Controller.PowerOff());

        [EntityCommand(Id = "allZonesOff", FriendlyName = "All Zones Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void AllZonesOff()
        {
            // AllZonesOff returns nothing, so the licence state stands in for success: while
            // unlicensed, the action text is cleared instead of showing Done.
            Controller.AllZonesOff();
            Finish(IsLicensed);
        }

        /// <summary>Restarts the multiroom on a second tap within the confirmation window.</summary>
        [EntityCommand(Id = "reset", FriendlyName = "Restart Multiroom")]
        public void Reset()
        {
            // UTC keeps the confirmation window unaffected by local clock shifts such as daylight
            // saving.
            var now = DateTime.UtcNow;
            // Taps at 0 s and 8 s restart the multiroom. Taps at 0 s and 12 s only re-arm the
            // window from 12 s.
            if (_resetTap.HasValue && now - _resetTap.Value <= ConfirmWindow)
            {
                // Clearing the tap means a third quick tap starts a new confirmation instead of
                // sending a second restart.
                _resetTap = null;
                // A reset the controller refuses leaves the action text empty.
                ActionStatus = Controller.Reset() ? Strings.Restarting : string.Empty;
            }
            else
            {
                _resetTap = now;
                ActionStatus = Strings.ConfirmAgain;
            }

            UpdateStatus();
        }

        [EntityCommand(Id = "refresh", FriendlyName = "Refresh")]
        public void Refresh()
        {
            // Done reports that the request was issued, not that the multiroom has answered.
            Controller.RequestStatus();
            ActionStatus = Strings.Done;
            RefreshAll();
        }

        [EntityCommand(Id = "reconnect", FriendlyName = "Reconnect")]
        public void Reconnect() => Controller.Restart();

        /// <summary>Asks the licence server again, in the background.</summary>
        [EntityCommand(Id = "checkLicense", FriendlyName = "Check License")]
        public void CheckLicense() => Task.Run(CheckLicenseAsync);

        // ------------------------------------------------------------------ configuration

        private ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action,
            string step, IDictionary<string, DriverEntityValue?> values)
        {
            // Clearing the configuration stops the controller but keeps the names, the language
            // and the licence state in memory.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.ClearValues)
            {
                Controller.Stop();
                return null;
            }

            DriverEntityValue value;
            // relabel records whether any text changed, so labels and statuses are re-sent once,
            // after all items are read.
            var relabel = false;
            if (TryRead(values, "language", out value))
            {
                // A language change re-labels everything, including the default zone and input
                // names.
                Strings = Strings.For(ConfigValues.ReadString(value));
                relabel = true;
            }

            // The loop runs up to InputCount; zone items are read only while n is also within
            // ZoneCount.
            for (var n = 1; n <= AatController.InputCount; n++)
            {
                if (n <= AatController.ZoneCount && TryRead(values, "zone" + n + "Name", out value))
                {
                    _zoneNames[n - 1] = ConfigValues.ReadString(value);
                    relabel = true;
                }

                if (TryRead(values, "input" + n + "Name", out value))
                {
                    _inputNames[n - 1] = ConfigValues.ReadString(value);
                    relabel = true;
                }

                if (n <= AatController.ZoneCount && TryRead(values, "zone" + n + "MaxVolume", out value))
                {
                    // ReadInt gets 100 as its second argument. The zone is re-applied so its
                    // entity reflects the new limit at once.
                    Controller.SetMaxVolume(n, ConfigValues.ReadInt(value, 100));
                    _zones[n - 1].Apply();
                }
            }

            // Re-labelling happens once here, after the language and all names are in place.
            if (relabel)
                RefreshAll();

            // Whenever this item is present, even if unchanged, a new background licence check
            // starts.
            if (TryRead(values, "licenseServer", out value))
            {
                // A null reading becomes empty text, so CheckLicenseAsync never trims null.
                _licenseServer = ConfigValues.ReadString(value) ?? string.Empty;
                CheckLicense();
            }

            // An item left out keeps what the controller already points at.
            var address = TryRead(values, "ipAddress", out value);
            var host = address ? ConfigValues.ReadString(value) : Controller.Host;
            var port = Controller.Port;
            if (TryRead(values, "port", out value))
            {
                // ReadInt gets 5000 as its second argument.
                port = ConfigValues.ReadInt(value, 5000);
                address = true;
            }

            // Configure runs only when an endpoint item was given, so a change of names or
            // language alone leaves the connection settings untouched.
            if (address)
                Controller.Configure(host, port);
            // Always returns null, so no configuration item is ever reported as an error.
            return null;
        }

        /// <summary>A configured value; an item given without a value reads as empty text.</summary>
        private static bool TryRead(IDictionary<string, DriverEntityValue?> values, string id, out DriverEntityValue value)
        {
            // Preset to empty text, so a key given with a null value still returns true with a
            // readable value.
            value = new DriverEntityValue(string.Empty);
            if (!values.TryGetValue(id, out var given))
                return false;
            if (given.HasValue)
                value = given.Value;
            return true;
        }

        // ------------------------------------------------------------------ internals

        /// <summary>Re-sends the labels and the status, and refreshes every zone and the device list.</summary>
        private void RefreshAll()
        {
            LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
            UpdateStatus();
            foreach (var zone in _zones)
                zone.Refresh();
            UpdateManagedDevices();
        }

        /// <summary>
        /// Asks the licence server whether this installation is licensed: GET license?driverId=...
        /// Only a 200 answer whose body is "licensed" licenses; anything else leaves the driver
        /// unlicensed, and the log says why.
        /// </summary>
        private async Task CheckLicenseAsync()
        {
            // The field is read once, so a configuration change during the check cannot mix two
            // servers in one request.
            var server = _licenseServer.Trim();
            var licensed = false;
            if (server.Length == 0)
            {
                _logger.Log("Licença não verificada: servidor de licença não configurado.");
            }
            else
            {
                try
                {
                    // A new HttpClient is made and disposed for each check. The timeout turns a
                    // slow server into an exception, which the catch below treats as unlicensed.
                    using (var client = new HttpClient { Timeout = LicenseTimeout })
                    {
                        // Standard relative URI resolution applies. A server ending in "/api/"
                        // yields ".../api/license?driverId=...", while "/api" without the trailing
                        // slash loses that segment and yields ".../license?driverId=...". A
                        // malformed server throws UriFormatException, which is caught below.
                        var uri = new Uri(new Uri(server), "license?driverId=" + Uri.EscapeDataString(_driverId ?? string.Empty));
                        var response = await client.GetAsync(uri).ConfigureAwait(false);
                        var answer = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                        // Any 2xx status counts, and whitespace around the body is ignored. The
                        // match itself is case-sensitive, so a body of "Licensed" is refused.
                        licensed = response.IsSuccessStatusCode && answer == "licensed";
                        _logger.Log(licensed
                            ? "Licença confirmada."
                            : $"Licença recusada pelo servidor: {(int)response.StatusCode} {answer}");
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including a timeout or a bad address, leaves licensed false.
                    // A failed re-check therefore revokes an earlier licence.
                    _logger.Log($"Falha ao verificar a licença em {server}: {ex.Message}");
                }
            }

            // Status is re-sent only when the licence state actually flips.
            if (licensed == _licensed)
                return;
            _licensed = licensed;
            UpdateStatus();
        }

        private void Finish(bool sent)
        {
            // A command that was not sent clears the previous outcome instead of leaving a stale
            // Done.
            ActionStatus = sent ? Strings.Done : string.Empty;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Each status is read through the entity's own property lookup, so the host gets
            // exactly what it would query, including the licence suffix.
            foreach (var id in StatusIds)
                NotifyPropertyChanged(id, GetPropertyValue(id).Value);
        }

        private void UpdateManagedDevices()
        {
            // "PMR" is the model shown until the device reports one.
            var model = string.IsNullOrEmpty(Controller.Model) ? "PMR" : Controller.Model;
            // The list is rebuilt whole each time, keyed by each zone's controller id such as
            // "zone1", so renamed zones and a new model replace the old entries.
            ManagedDevices = _zones.ToDictionary(z => z.ControllerId,
                z => new PlatformManagedDevice(DeviceUxCategory.Audio, ZoneName(z.Zone), "AAT", model, z.ControllerId));
            NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
        }

        public override void Dispose()
        {
            // Readiness goes false before the zones and the controller are torn down.
            _ready = false;
            // Each zone is stopped and disposed before the controller it uses.
            foreach (var zone in _zones)
            {
                zone.Stop();
                zone.Dispose();
            }

            // The controller is disposed before the base entity.
            Controller.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Presents one output zone of an AAT matrix as a Crestron driver entity: the constructor registers
 * the UI definition, label, numeric and input properties, commands from the extension page or
 * programs are forwarded to the shared controller, and Apply copies the controller's confirmed
 * zone state back into the published fields. Every property change goes through Publish or Set,
 * which notify only when the value differs, and then through Notify, which drops everything until
 * Start clears the suppress flag. A command the controller refuses triggers Resync, which re-sends
 * the confirmed values so the UI snaps back. Slider volume is debounced: SetVolume stores a
 * pending level and restarts a one-shot timer whose callback, FlushVolume, sends it and reapplies
 * state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.AAT.Core;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>One matrix output zone surfaced as an individually controllable device.</summary>
    internal sealed class AatZoneEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>AAT tone centre: neutral tone is wire value 7, reported in dB as 0.</summary>
        private const int ToneCenter = 7;

        /// <summary>AAT balance centre: wire value 10 is central, reported as 0.</summary>
        private const int BalanceCenter = 10;

        /// <summary>How long a volume gesture is held before it is sent, so dragging a slider
        /// produces one command instead of a torrent of them.</summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

        private readonly AatPlatformDriver _platform;
        private readonly UiDefinitionProperty _uiDefinition;
        private readonly Timer _volumeTimer;

        /// <summary>
        /// Level chosen by SetVolume but not yet sent; while it is set, Apply leaves _volume alone
        /// so controller readbacks do not drag the slider back mid-gesture.
        /// </summary>
        private double? _pendingVolume;
        private readonly object _volumeLock = new object();
        /// <summary>
        /// True until Start; while set, Notify discards every change and UpdateInputDefinitions
        /// does not raise a definition change, so construction only fills fields.
        /// </summary>
        private bool _suppress = true;
        /// <summary>
        /// Pipe-joined input names the current input definitions were built from; it starts null,
        /// so the first UpdateInputDefinitions call always builds them.
        /// </summary>
        private string _inputsKey;

        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel = string.Empty;
        private string _tileStatus = string.Empty;

        private bool _isOn;
        private bool _isMuted;
        private double _volume;
        private double _bass;
        private double _treble;
        private double _balance;
        private string _input = string.Empty;

        public AatZoneEntity(
            string controllerId,
            int zone,
            AatPlatformDriver platform,
            DriverImplementationResources resources,
            string driverDataDirectoryPath)
            : base(controllerId)
        {
            Zone = zone;
            _platform = platform;

            // The UI definition comes from a "zone" subfolder of the driver data directory; if
            // none is found the constructor throws rather than building an entity without a page.
            var path = Path.Combine(driverDataDirectoryPath, "zone");
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(path, resources.InitLogger)
                            ?? throw new InvalidOperationException("UiDefinition not found at '" + path + "'.");
            // Created dormant with infinite due time and period; SetVolume arms it as a one-shot
            // and CancelPendingVolume disarms it.
            _volumeTimer = new Timer(_ => FlushVolume(), null, Timeout.Infinite, Timeout.Infinite);

            AddProperty(this, "extension:uiDefinition", _uiDefinition);

            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // Labels read S through a delegate, so each read uses whatever strings the platform
            // holds at that moment.
            LabelProperties.Register((id, p) => AddProperty(this, id, p), () => S);

            AddProperty(this, "volume", DynamicDefinitions.Number("Volume", 0, 100, 1, "%",
                e => ((AatZoneEntity)e)._volume));
            // Bass and treble are shown as -7..7, which maps to wire values 0..14 around
            // ToneCenter; balance likewise spans -10..10 for wire 0..20.
            AddProperty(this, "bass", DynamicDefinitions.Number("Bass", -ToneCenter, ToneCenter, 1, null,
                e => ((AatZoneEntity)e)._bass));
            AddProperty(this, "treble", DynamicDefinitions.Number("Treble", -ToneCenter, ToneCenter, 1, null,
                e => ((AatZoneEntity)e)._treble));
            AddProperty(this, "balance", DynamicDefinitions.Number("Balance", -BalanceCenter, BalanceCenter, 1, null,
                e => ((AatZoneEntity)e)._balance));

            // No definition change is raised here because the entity has not been started yet.
            UpdateInputDefinitions(raise: false);

            _deviceLabel = _platform.ZoneName(zone);
            // Runs with notifications suppressed, so it only seeds the fields; later Publish and
            // Set calls compare against these values.
            Apply();
        }

        public int Zone { get; }

        /// <summary>
        /// Both are read through the platform on every access rather than cached.
        /// </summary>
        private AatController Controller => _platform.Controller;
        private Strings S => _platform.Strings;

        // ------------------------------------------------------------------ state

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline
        {
            get => _isOnline;
            private set => Set("onlineIndicator:isOnline", value, ref _isOnline);
        }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady
        {
            get => _isReady;
            private set => Set("readyIndicator:isReady", value, ref _isReady);
        }

        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel
        {
            get => _deviceLabel;
            private set => Set("deviceLabel", value, ref _deviceLabel);
        }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus
        {
            get => _tileStatus;
            private set => Set("tileStatus", value, ref _tileStatus);
        }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.Text)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon => "icMusicRegular";

        [EntityProperty(Id = "isOn", FriendlyName = "On", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn
        {
            get => _isOn;
            private set => Set("isOn", value, ref _isOn);
        }

        [EntityProperty(Id = "isMuted", FriendlyName = "Muted", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsMuted
        {
            get => _isMuted;
            private set => Set("isMuted", value, ref _isMuted);
        }

        public double Volume => _volume;
        public double Bass => _bass;
        public double Treble => _treble;
        public double Balance => _balance;
        public string Input => _input;

        // ------------------------------------------------------------------ UI bindings
        //
        // Crestron binds the extension page by these ids.

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (value) TurnOn();
            else TurnOff();
        }

        [EntityCommand(Id = "setIsMuted", FriendlyName = "Set Mute")]
        public void SetIsMuted([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            // The fields are not changed here; on refusal Resync re-sends the confirmed mute state
            // so the UI control reverts.
            if (!Controller.SetMute(Zone, value)) Resync();
        }

        [EntityCommand(Id = "setVolume", FriendlyName = "Set Volume")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetVolume([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // Without a licence the slider is pushed back to the last confirmed level and nothing
            // is queued.
            if (!_platform.IsLicensed) { Resync(); return; }

            // Rounds then clamps to 0..100, e.g. 104.6 becomes 105 then 100 and -3 becomes 0;
            // Math.Round rounds halves to even, so 42.5 gives 42.
            value = Math.Max(0, Math.Min(100, Math.Round(value)));
            lock (_volumeLock)
                _pendingVolume = value;
            // The new level is shown at once, before the matrix has it, so the slider does not
            // jump while the gesture is debounced.
            Publish("volume", value, ref _volume);
            UpdateTile();
            // Each call restarts the 250 ms countdown, so a drag sends only its last value, 250 ms
            // after the last movement.
            _volumeTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setInput", FriendlyName = "Select Input")]
        public void SetInput([EntityParameter(Id = "value", Type = DriverEntityValueType.Text)] string value)
        {
            // Non-numeric text and a refused selection are handled alike by re-asserting the
            // confirmed input.
            if (!AatProtocol.TryInt(value, out var input) || !Controller.SetInput(Zone, input))
                Resync();
        }

        [EntityCommand(Id = "setBass", FriendlyName = "Set Bass")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetBass([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // UI value to wire value: -3 becomes 4, 0 becomes the neutral 7.
            if (!Controller.SetBass(Zone, (int)Math.Round(value) + ToneCenter)) Resync();
        }

        [EntityCommand(Id = "setTreble", FriendlyName = "Set Treble")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetTreble([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            if (!Controller.SetTreble(Zone, (int)Math.Round(value) + ToneCenter)) Resync();
        }

        [EntityCommand(Id = "setBalance", FriendlyName = "Set Balance")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetBalance([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // Balance -10 becomes wire 0 and 10 becomes wire 20.
            if (!Controller.SetBalance(Zone, (int)Math.Round(value) + BalanceCenter)) Resync();
        }

        // ------------------------------------------------------------------ SIMPL+/program commands

        [EntityCommand(Id = "turnOn", FriendlyName = "Zone On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            if (!Controller.ZoneOn(Zone)) Resync();
        }

        [EntityCommand(Id = "turnOff", FriendlyName = "Zone Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            // An off zone is silent, so there is nothing for a pending level change to set.
            CancelPendingVolume();
            if (!Controller.ZoneOff(Zone)) Resync();
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Zone Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            // Chooses by the last confirmed state, not by any pending request.
            if (_isOn) TurnOff(); else TurnOn();
        }

        [EntityCommand(Id = "volumeUp", FriendlyName = "Volume Up")]
        [EntityCommandMetadata(Programmable = true)]
        public void VolumeUp() => Controller.VolumeUp(Zone);

        [EntityCommand(Id = "volumeDown", FriendlyName = "Volume Down")]
        [EntityCommandMetadata(Programmable = true)]
        public void VolumeDown() => Controller.VolumeDown(Zone);

        [EntityCommand(Id = "muteOn", FriendlyName = "Mute On")]
        [EntityCommandMetadata(Programmable = true)]
        public void MuteOn() => SetIsMuted(true);

        [EntityCommand(Id = "muteOff", FriendlyName = "Mute Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void MuteOff() => SetIsMuted(false);

        [EntityCommand(Id = "muteToggle", FriendlyName = "Mute Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void MuteToggle() => SetIsMuted(!_isMuted);

        // ------------------------------------------------------------------ lifecycle

        public void Start()
        {
            // Must come first: the indicator updates below and Refresh only reach the platform
            // once suppression is off.
            _suppress = false;
            ReadyIndicatorIsReady = true;
            OnlineIndicatorIsOnline = Controller.IsOnline;

            // Push the ui-definition now that notifications are enabled.
            var wrapper = _uiDefinition.GetValue(null);
            if (wrapper.HasValue) NotifyPropertyChanged("extension:uiDefinition", wrapper.Value);

            // Fields filled during construction are not re-sent by Apply since they compare equal,
            // but labels, which NotifyAll pushes unconditionally, are.
            Refresh();
        }

        public void Stop()
        {
            // Notifications stay enabled after Stop; only the indicators change.
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        public void SetOnline(bool online) => OnlineIndicatorIsOnline = online;

        /// <summary>Re-resolves every localised label and the device name, then reapplies the
        /// zone.</summary>
        public void Refresh()
        {
            // Sends every label whether or not its text changed, so a language switch is always
            // reflected.
            LabelProperties.NotifyAll(Notify, S);
            DeviceLabel = _platform.ZoneName(Zone);
            // Raises a definition change only if input names changed and the entity has started.
            UpdateInputDefinitions(raise: true);
            Apply();
        }

        public void Apply()
        {
            // An unknown zone leaves every published value untouched.
            var z = Controller.Zone(Zone);
            if (z == null) return;

            IsOn = z.IsOn;
            IsMuted = z.Muted;

            // Skipped while a debounced level is pending, so the user's value stays visible until
            // FlushVolume sends it.
            if (!_pendingVolume.HasValue) Publish("volume", Controller.VolumePercent(z), ref _volume);
            // Wire to UI: bass 10 becomes 3, balance 4 becomes -6.
            Publish("bass", z.Bass - ToneCenter, ref _bass);
            Publish("treble", z.Treble - ToneCenter, ref _treble);
            Publish("balance", z.Balance - BalanceCenter, ref _balance);

            // An input outside 1..InputCount publishes an empty selection rather than an invalid
            // key.
            var input = z.Input >= 1 && z.Input <= AatController.InputCount ? z.Input.ToString(CultureInfo.InvariantCulture) : string.Empty;
            if (input != _input)
            {
                _input = input;
                Notify("input", new DriverEntityValue(input));
            }

            UpdateTile();
        }

        private void Resync()
        {
            // Re-assert the confirmed values after a command the matrix would not accept.
            Notify("isOn", new DriverEntityValue(_isOn));
            Notify("isMuted", new DriverEntityValue(_isMuted));
            Notify("volume", new DriverEntityValue(_volume));
            Notify("bass", new DriverEntityValue(_bass));
            Notify("treble", new DriverEntityValue(_treble));
            Notify("balance", new DriverEntityValue(_balance));
            Notify("input", new DriverEntityValue(_input));
        }

        // ------------------------------------------------------------------ internals

        private void UpdateTile()
        {
            // The tile shows the input's display name, or nothing when no valid input is selected.
            var input = AatProtocol.TryInt(_input, out var n) ? _platform.InputName(n) : string.Empty;
            // The cast truncates, e.g. a volume of 37.9 shows as 37.
            TileStatus = S.ZoneTile(_isOn, _isMuted, input, (int)_volume);
        }

        private void UpdateInputDefinitions(bool raise)
        {
            // Each option's key is the input number as invariant text and its value the display
            // name.
            var options = Enumerable.Range(1, AatController.InputCount)
                .Select(n => new System.Collections.Generic.KeyValuePair<string, string>(
                    n.ToString(CultureInfo.InvariantCulture), _platform.InputName(n)))
                .ToList();

            // Only names feed the key, so definitions are rebuilt just when a name changes, e.g.
            // "TV|Radio" to "TV|Stream".
            var key = string.Join("|", options.Select(o => o.Value));
            if (key == _inputsKey) return;
            _inputsKey = key;

            // The input property and selectInput command are replaced under DefinitionLock; the
            // command is removed first so it can be registered again with the new options.
            using (DefinitionLock.Enter())
            {
                AddProperty(this, "input",
                    DynamicDefinitions.Selector("Input", options, e => ((AatZoneEntity)e)._input));
                RemoveCommand("selectInput");
                AddCommand(this, "selectInput",
                    DynamicDefinitions.ChoiceCommand("selectInput", "Select Input", "Input", options,
                        v => { if (AatProtocol.TryInt(v, out var n)) Controller.SetInput(Zone, n); }));
            }

            if (raise && !_suppress) RaiseDefinitionChangedEvent();
        }

        private void FlushVolume()
        {
            double? v;
            // Read and cleared under one lock, so a value that SetVolume stores meanwhile stays
            // pending for the next tick instead of being wiped.
            lock (_volumeLock)
            {
                v = _pendingVolume;
                _pendingVolume = null;
            }
            // A tick after cancellation, or one whose value was already taken, does nothing.
            if (!v.HasValue) return;

            // A volume change on a zone that is off turns the zone on first.
            if (!_isOn) Controller.ZoneOn(Zone);
            Controller.SetVolumePercent(Zone, v.Value);
            // With the pending level cleared, Apply now reads volume from the controller again.
            Apply();
        }

        private void CancelPendingVolume()
        {
            // A timer tick already under way finds no pending value and returns.
            _pendingVolume = null;
            _volumeTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Publish(string id, double value, ref double field)
        {
            // double.Equals treats NaN as equal to NaN, so repeated NaN does not re-notify.
            if (field.Equals(value)) return;
            field = value;
            Notify(id, new DriverEntityValue(value));
        }

        private void Set(string id, string value, ref string field)
        {
            // Null is stored as an empty string, so null and "" count as the same value.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            Notify(id, new DriverEntityValue(value));
        }

        private void Set(string id, bool value, ref bool field)
        {
            if (field == value) return;
            field = value;
            Notify(id, new DriverEntityValue(value));
        }

        private void Notify(string id, DriverEntityValue value)
        {
            // Every property notification from this entity passes through here.
            if (!_suppress) NotifyPropertyChanged(id, value);
        }

        public override void Dispose()
        {
            // The timer is disposed before the base entity so no flush runs against a disposed
            // entity.
            _volumeTimer.Dispose();
            base.Dispose();
        }
    }
}

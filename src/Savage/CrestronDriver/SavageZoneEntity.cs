/*
 * Represents one amplifier zone as a driver entity, and keeps its published values in step with
 * the zone state held by the platform's controller. User commands go through Do to the platform's
 * Send; when a send fails, Resync republishes the device state, and controller updates reach the
 * entity through ApplyState. Volume is shown right away and sent once per 250 ms quiet period,
 * with the timer callback and the command thread sharing the pending target under a lock on the
 * timer. Change notifications stay silent from construction until Start clears _suppress.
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
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.CrestronDriver
{
    /// <summary>
    /// Zone entity, one per amplifier zone. Attribute members carry the fixed state and commands;
    /// dynamic members (input selector, volume and tone levels) go through DynamicDefinitions
    /// and live alongside the attribute members.
    /// </summary>
    internal sealed class SavageZoneEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Step size for the bass, mid and treble number definitions, so those levels move in units
        /// of 5 between SavageProtocol.MinEq and MaxEq.
        /// </summary>
        public const double EqStep = 5d;

        /// <summary>
        /// Quiet period after the last SetVolume before the target is sent; each new call restarts
        /// it.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

        private readonly SavagePlatformDriver _platform;
        private readonly UiDefinitionProperty _uiDefinition;
        private readonly Timer _volumeTimer;
        /// <summary>
        /// True from construction until Start, so setters and Notify update fields without raising
        /// property changes; Stop does not set it back.
        /// </summary>
        private bool _suppress = true;

        // Change-notified reflected properties.
        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel = string.Empty;
        private string _tileStatus = string.Empty;
        private bool _isOn;
        private double _volume;
        private string _input = string.Empty;
        private double _bass;
        private double _mid;
        private double _treble;

        // Volume target coalesced into one set per debounce window.
        private int? _pendingVolume;
        /// <summary>
        /// Fingerprint of the input options, built as "key=value" pairs joined by "|"; it stays
        /// null until the first ReloadInputs, which is how that method tells the first build from a
        /// later refresh.
        /// </summary>
        private string _inputsKey;

        public SavageZoneEntity(string controllerId, int zone, SavagePlatformDriver platform,
            DriverImplementationResources resources, string driverDataDirectoryPath)
            : base(controllerId)
        {
            Zone = zone;
            _platform = platform;

            string uiFolder = Path.Combine(driverDataDirectoryPath, "zone");
            // LoadFromDirectoryIfExists returning null makes construction fail, so every live
            // entity has a UI definition.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(
                uiFolder, resources.InitLogger) ?? throw new InvalidOperationException(
                "UiDefinition not found at '" + uiFolder + "'.");

            // The timer is created disarmed, with both due time and period infinite; only
            // SetVolume arms it, and only for one shot.
            _volumeTimer = new Timer(_ => FlushVolume(), null, Timeout.Infinite, Timeout.Infinite);

            AddProperty(this, "extension:uiDefinition", _uiDefinition);

            // Both extension commands route invokeCommand / setPropertyValue for
            // "extension:"-prefixed ids.
            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            LabelProperties.Register(
                (id, property) => AddProperty(this, id, property),
                () => S);

            AddProperty(this, "volume",
                DynamicDefinitions.Number("Volume", SavageProtocol.MinVolume, SavageProtocol.MaxVolume, 1, "%",
                    e => ((SavageZoneEntity)e)._volume));
            AddProperty(this, "bass",
                DynamicDefinitions.Number("Bass", SavageProtocol.MinEq, SavageProtocol.MaxEq, EqStep, null,
                    e => ((SavageZoneEntity)e)._bass));
            AddProperty(this, "mid",
                DynamicDefinitions.Number("Mid", SavageProtocol.MinEq, SavageProtocol.MaxEq, EqStep, null,
                    e => ((SavageZoneEntity)e)._mid));
            AddProperty(this, "treble",
                DynamicDefinitions.Number("Treble", SavageProtocol.MinEq, SavageProtocol.MaxEq, EqStep, null,
                    e => ((SavageZoneEntity)e)._treble));

            // Runs while _inputsKey is still null, so this first build only registers the input
            // selector and command and raises no definition-changed event.
            ReloadInputs();

            _deviceLabel = S.ZoneName(zone);
            // Fills the fields from any state the controller already holds; with _suppress still
            // true nothing is notified, and with _isOnline still false the tile becomes the
            // offline text.
            ApplyState();
        }

        /// <summary>1-based Savage zone index.</summary>
        public int Zone { get; }

        private SavageController Controller => _platform.Controller;
        private Strings S => _platform.Strings;

        // ------------------------------------------------------------------
        // Attribute state (reflected properties)
        // ------------------------------------------------------------------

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

        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label",
            Type = DriverEntityValueType.String)]
        public string DeviceLabel
        {
            get => _deviceLabel;
            private set => Set("deviceLabel", value, ref _deviceLabel);
        }

        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        public string TileStatus
        {
            get => _tileStatus;
            private set => Set("tileStatus", value, ref _tileStatus);
        }

        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        [EntityProperty(Id = "isOn", FriendlyName = "On",
            Type = DriverEntityValueType.Boolean)]
        public bool IsOn
        {
            get => _isOn;
            private set => Set("isOn", value, ref _isOn);
        }

        public double Volume => _volume;
        public string Input => _input;
        public double Bass => _bass;
        public double Mid => _mid;
        public double Treble => _treble;

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (value) TurnOn(); else TurnOff();
        }

        [EntityCommand(Id = "setVolume", FriendlyName = "Set Volume")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetVolume([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Number)] double value)
        {
            // Math.Round rounds halves to even, so 42.5 gives 42 and 43.5 gives 44, before the
            // level goes through SavageProtocol.Clamp with MinVolume and MaxVolume.
            int level = SavageProtocol.Clamp((int)Math.Round(value), SavageProtocol.MinVolume, SavageProtocol.MaxVolume);
            // While unlicensed the command is logged and ignored; the entity keeps showing
            // the device truth.
            if (!_platform.IsLicensed)
            {
                _platform.LogInfo(ControllerId + ": comando ignorado (licença)");
                Resync();
                return;
            }
            // The lock pairs with FlushVolume, which reads and clears this field on the timer
            // thread.
            lock (_volumeTimer) _pendingVolume = level;
            // The new level is published at once and the tile follows it, while ApplyState leaves
            // _volume alone until the pending target is flushed.
            Publish("volume", level, ref _volume);
            UpdateTile();
            // Restarting the due time coalesces bursts: calls at 0, 100 and 200 ms send only the
            // last level, at about 450 ms.
            _volumeTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setInput", FriendlyName = "Set Input")]
        public void SetInput([EntityParameter(Id = "value",
            Type = DriverEntityValueType.String)] string value)
        {
            SelectInput(value);
        }

        [EntityCommand(Id = "setBass", FriendlyName = "Set Bass")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetBass([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Number)] double value)
        {
            // The value is rounded with Math.Round and passed straight to the controller; this
            // method does no clamping, unlike SetVolume.
            Do(c => c.SetBass(Zone, (int)Math.Round(value)));
        }

        [EntityCommand(Id = "setMid", FriendlyName = "Set Mid")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetMid([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Number)] double value)
        {
            Do(c => c.SetMid(Zone, (int)Math.Round(value)));
        }

        [EntityCommand(Id = "setTreble", FriendlyName = "Set Treble")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetTreble([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Number)] double value)
        {
            Do(c => c.SetTreble(Zone, (int)Math.Round(value)));
        }

        [EntityCommand(Id = "turnOn", FriendlyName = "Zone On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            Do(c => c.SetZonePower(Zone, true));
        }

        [EntityCommand(Id = "turnOff", FriendlyName = "Zone Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            Do(c => c.SetZonePower(Zone, false));
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Zone Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            // Decides from the cached _isOn, so the result follows the last state applied from the
            // controller.
            if (_isOn) TurnOff(); else TurnOn();
        }

        [EntityCommand(Id = "volumeUp", FriendlyName = "Volume Up")]
        [EntityCommandMetadata(Programmable = true)]
        public void VolumeUp()
        {
            Do(c => c.VolumeStep(Zone, true));
        }

        [EntityCommand(Id = "volumeDown", FriendlyName = "Volume Down")]
        [EntityCommandMetadata(Programmable = true)]
        public void VolumeDown()
        {
            Do(c => c.VolumeStep(Zone, false));
        }

        private void SelectInput(string value)
        {
            // A choice that does not parse as an integer, such as "abc", sends nothing and
            // republishes the device state so the selector snaps back; "3" selects input 3.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int input))
            {
                Resync();
                return;
            }
            Do(c => c.SetInput(Zone, input));
        }

        /// <summary>Enqueue a device action; on failure keep the device truth displayed.</summary>
        private void Do(Func<SavageController, bool> action)
        {
            // A false result from Send counts as failure, and Resync then overwrites any value
            // shown ahead of the device.
            if (!_platform.Send(action)) Resync();
        }

        // ------------------------------------------------------------------
        // Dynamic definitions
        // ------------------------------------------------------------------

        public void ReloadInputs()
        {
            // Called again later to pick up changed input names; when the joined key is unchanged
            // the definitions are left as they are.
            var options = _platform.InputOptions().ToList();
            string key = string.Join("|", options.Select(o => o.Key + "=" + o.Value));
            if (key == _inputsKey) return;
            bool refresh = _inputsKey != null;
            _inputsKey = key;

            // The selector property and the command are rebuilt together under the definition
            // lock, so readers never see one updated without the other.
            using (DefinitionLock.Enter())
            {
                AddProperty(this, "input",
                    DynamicDefinitions.Selector("Input", options, e => ((SavageZoneEntity)e)._input));
                // The old command is removed before it is added again; the property is simply
                // added again under the same id.
                RemoveCommand("selectInput");
                AddCommand(this, "selectInput",
                    DynamicDefinitions.ChoiceCommand("selectInput", "Select Input",
                        "Input", options, SelectInput));
            }
            // Only rebuilds after the first one announce a definition change, and only once Start
            // has enabled notifications.
            if (refresh && !_suppress) RaiseDefinitionChangedEvent();
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        public void Start()
        {
            // Cleared first so that the indicator, UI definition and Refresh calls that follow
            // actually raise notifications.
            _suppress = false;
            ReadyIndicatorIsReady = true;
            OnlineIndicatorIsOnline = Controller.IsOnline;

            DriverEntityValue? definition = _uiDefinition.GetValue(null, null);
            // Pushes the UI definition value out as a change, since it was registered before
            // notifications were enabled.
            if (definition.HasValue) NotifyPropertyChanged("extension:uiDefinition", definition.Value);
            Refresh();
        }

        public void Stop()
        {
            // Stopping the timer prevents a flush after the entity is stopped; the target is
            // dropped with it, so ApplyState follows the device again after a restart.
            _volumeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Ready and online go false, but _suppress stays false, so these changes are still
            // published.
            lock (_volumeTimer) _pendingVolume = null;
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        public void SetOnline(bool online)
        {
            // The tile is recomputed because the online flag is the first thing UpdateTile checks.
            OnlineIndicatorIsOnline = online;
            UpdateTile();
        }

        /// <summary>Re-sync after license/label/offline changes: re-computes the gated values.</summary>
        public void Refresh()
        {
            // Re-sends every label property from the current Strings, so a language or label
            // change reaches the UI.
            LabelProperties.NotifyAll(
                (id, value) => NotifyPropertyChanged(id, value), S);
            DeviceLabel = S.ZoneName(Zone);
            Resync();
        }

        /// <summary>Folds the controller's zone state into the entity values.</summary>
        public void ApplyState()
        {
            SavageController c = Controller;
            // A missing controller or zone state leaves every field unchanged, including the tile.
            ZoneState z = c?.Zone(Zone);
            if (z == null) return;

            IsOn = c.IsZoneOn(Zone);
            // A pending debounced target keeps the device's older volume from pulling the slider
            // back before the flush.
            if (!_pendingVolume.HasValue) Publish("volume", z.Volume, ref _volume);
            Publish("bass", z.Bass, ref _bass);
            Publish("mid", z.Mid, ref _mid);
            Publish("treble", z.Treble, ref _treble);

            // Input numbers of zero or below map to an empty string, which selects no choice in
            // the selector.
            string input = z.Input > 0
                ? z.Input.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            if (!string.Equals(_input, input, StringComparison.Ordinal))
            {
                _input = input;
                Notify("input", _input);
            }

            UpdateTile(z);
        }

        /// <summary>Forces every derived member to its current device truth (error recovery).</summary>
        private void Resync()
        {
            // ApplyState only notifies values that changed; the Notify calls that follow also
            // resend unchanged ones, so a UI showing a rejected value is reset to the stored one.
            ApplyState();
            Notify("isOn", _isOn);
            Notify("volume", _volume);
            Notify("input", _input);
            Notify("bass", _bass);
            Notify("mid", _mid);
            Notify("treble", _treble);
        }

        /// <summary>
        /// Zone tile status string: offline, a device status error, off, or the input name
        /// with the volume percentage.
        /// </summary>
        private void UpdateTile(ZoneState z = null)
        {
            // The caller may pass the state it already looked up; otherwise it is fetched again
            // and may be null.
            z = z ?? Controller?.Zone(Zone);
            // Precedence is offline, then device error, then off, then the normal input and volume
            // text.
            if (!_isOnline)
            {
                TileStatus = S.Offline;
                return;
            }
            // A muted zone with a non-OK status falls through to the off or normal display, not
            // the error text.
            if (z != null && z.Known && !z.StatusOk && !z.Muted)
            {
                // Error status overrides the normal display.
                TileStatus = ZoneState.StatusText(z.Status, S.IsPortuguese);
                return;
            }
            if (!_isOn)
            {
                TileStatus = S.Off;
                return;
            }
            // The input prefix needs a known zone with a positive input; the percentage uses
            // _volume, so during a debounce it shows the pending target, with 42.6 rounding to 43.
            string input = z != null && z.Input > 0 ? _platform.InputName(z.Input) + " • " : string.Empty;
            TileStatus = input + S.Percent((int)Math.Round(_volume));
        }

        /// <summary>Sends the coalesced volume target of the debounce window, if any.</summary>
        private void FlushVolume()
        {
            int? target;
            // Read and cleared together, so a target set meanwhile stays for the rearmed timer.
            // Cleared before sending so ApplyState follows the device again.
            lock (_volumeTimer)
            {
                target = _pendingVolume;
                _pendingVolume = null;
            }
            // An empty target means Stop cleared it or an earlier flush already sent it, so
            // nothing goes out.
            if (!target.HasValue) return;
            // If the send fails, Do resyncs to the device volume.
            Do(c => c.SetVolume(Zone, target.Value));
        }

        // ------------------------------------------------------------------
        // Change-notification helpers
        // ------------------------------------------------------------------

        private void Publish(string id, double value, ref double field)
        {
            // double.Equals suppresses notifications for repeated identical values, so repeated
            // device reports of the same level stay quiet.
            if (field.Equals(value)) return;
            field = value;
            Notify(id, value);
        }

        private void Set(string id, string value, ref string field)
        {
            // Null is stored as an empty string, so null and "" count as the same value and raise
            // no change.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            if (!_suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        private void Set(string id, bool value, ref bool field)
        {
            if (field == value) return;
            field = value;
            if (!_suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        private void Notify(string id, string value)
        {
            if (!_suppress) NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty));
        }

        private void Notify(string id, bool value)
        {
            if (!_suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        private void Notify(string id, double value)
        {
            if (!_suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        public override void Dispose()
        {
            // The timer is disposed before the base entity, so no later flush runs against a
            // disposed entity.
            _volumeTimer.Dispose();
            base.Dispose();
        }
    }
}

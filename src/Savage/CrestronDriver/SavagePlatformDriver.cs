/*
 * Builds the platform entity that ties a SavageController to the licence check, the label
 * properties and one zone entity per zone up to SavageProtocol.MaxZones. The constructor reads the
 * licence server URL from license-server.txt in the driver data folder, registers the labels,
 * creates the zones and subscribes to controller and licence events; the host then calls
 * Configure, Start, Stop and Dispose. Device commands go through Send, and the controller's
 * CommandsAllowed reads the same IsLicensed, so both paths stop whenever the verdict is not Ok. A
 * controller state change refreshes the status texts and every zone's online flag. A licence or
 * language change also renotifies the labels and refreshes each zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.CrestronDriver
{
    /// <summary>
    /// The driver's start: the platform entity that the Crestron host creates. It owns the
    /// controller, the licence check and the six zone entities, and joins their events.
    /// </summary>
    public sealed class SavagePlatformDriver : ReflectedAttributeDriverEntity
    {
        private readonly DriverImplementationResources _resources;
        private readonly LicenseClient _license;
        /// <summary>
        /// _zones[i] serves zone number i + 1, so a zone number is looked up at index z - 1.
        /// </summary>
        private readonly SavageZoneEntity[] _zones;

        /// <summary>
        /// These cache the last values sent, so Set notifies only when a text really changes.
        /// </summary>
        private string _status = string.Empty;
        private string _deviceInfo = string.Empty;
        private string _zonesSummary = string.Empty;

        public SavagePlatformDriver(DriverImplementationResources resources, string driverDataDirectoryPath)
            : base("platform")
        {
            _resources = resources;
            // Portuguese stays in effect until Configure picks a language.
            Strings = Strings.Portuguese;
            // The delegate is evaluated on every use, so it follows later verdict changes.
            Controller = new SavageController(LogInfo) { CommandsAllowed = () => IsLicensed };

            // ReadAllText throws if the file is missing, so construction fails. Trim removes a
            // trailing newline that would otherwise end up inside the request URL.
            string url = File.ReadAllText(Path.Combine(driverDataDirectoryPath, "license-server.txt")).Trim();
            _license = new LicenseClient(new LicenseHost(resources), new LicenseScheduler(),
                new LicenseStore(Path.Combine(driverDataDirectoryPath, "license.store")),
                new LicenseTransport(), url, LogInfo);

            // The getter passed is () => Strings, not the current value, so labels follow a later
            // Configure.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Strings);

            // Zone entities get ids "zone1", "zone2" and so on, with 1-based zone numbers.
            _zones = Enumerable.Range(1, SavageProtocol.MaxZones)
                .Select(z => new SavageZoneEntity("zone" + z, z, this, resources, driverDataDirectoryPath))
                .ToArray();

            Controller.StateChanged += OnStateChanged;
            // A zone number outside 1..MaxZones would throw on the array index.
            Controller.ZoneChanged += z => _zones[z - 1].ApplyState();
            _license.VerdictChanged += () =>
            {
                // As leituras também passam pelo portão da licença: com a ligação já ativa,
                // recomeça para refazer as leituras da conexão (geral, zonas, cada zona).
                if (IsLicensed && Controller.IsOnline) Controller.Restart();
                // Texts and zones are refreshed on every verdict change, whether or not the device
                // is online.
                OnTextsChanged();
            };
            // Fills the status, deviceInfo and zonesSummary properties once before any controller
            // event arrives.
            UpdateProperties();
        }

        /// <summary>The zone entities, "zone1".."zone6", for the host.</summary>
        public IReadOnlyList<ReflectedAttributeDriverEntity> Zones => _zones;

        public SavageController Controller { get; }

        public Strings Strings { get; private set; }

        public bool IsLicensed => _license.Verdict == LicenseVerdict.Ok;

        // ------------------------------------------------------------------
        // Host lifecycle
        // ------------------------------------------------------------------

        public void Configure(string host, int port, string language)
        {
            var strings = Strings.For(language);
            // Labels and zones are renotified only when the selected Strings differs; the
            // controller is reconfigured on every call.
            bool changed = strings != Strings;
            Strings = strings;
            if (changed) OnTextsChanged();
            Controller.Configure(host, port);
        }

        public void Start()
        {
            // _license.Start can raise VerdictChanged at once from the stored verdict, and that
            // handler refreshes every zone, which by then has been started.
            foreach (var zone in _zones) zone.Start();
            _license.Start();
        }

        public void Stop()
        {
            // The licence timers keep running after Stop and end only in Dispose.
            Controller.Stop();
            foreach (var zone in _zones) zone.Stop();
        }

        public override void Dispose()
        {
            Controller.Dispose();
            _license.Dispose();
            foreach (var zone in _zones) zone.Dispose();
            base.Dispose();
        }

        // ------------------------------------------------------------------
        // What the zones call
        // ------------------------------------------------------------------

        public void LogInfo(string message)
        {
            _resources.Logger?.Invoke(message);
        }

        /// <summary>Runs a device action; without a licence it is logged and refused.</summary>
        public bool Send(Func<SavageController, bool> action)
        {
            // Without a licence the action is never called and false is returned; the command
            // methods below discard this result.
            if (!IsLicensed)
            {
                LogInfo("comando ignorado (licença)");
                return false;
            }

            return action(Controller);
        }

        /// <summary>Keys "1".."n": the model's inputs, 6 while unknown.</summary>
        public IEnumerable<KeyValuePair<string, string>> InputOptions()
        {
            // An InputCount of 0 or less means unknown and falls back to MaxInputs; an InputCount
            // of 4 gives the keys "1" to "4".
            int count = Controller.InputCount > 0 ? Controller.InputCount : SavageProtocol.MaxInputs;
            return Enumerable.Range(1, count).Select(n =>
                new KeyValuePair<string, string>(n.ToString(CultureInfo.InvariantCulture), InputName(n)));
        }

        public string InputName(int input)
        {
            // Names come from the language only, never from the device.
            return Strings.DefaultInputName(input);
        }

        // ------------------------------------------------------------------
        // Properties
        // ------------------------------------------------------------------

        [EntityProperty(Id = "status", Type = DriverEntityValueType.String)]
        public string Status => _status;

        [EntityProperty(Id = "deviceInfo", Type = DriverEntityValueType.String)]
        public string DeviceInfo => _deviceInfo;

        [EntityProperty(Id = "zonesSummary", Type = DriverEntityValueType.String)]
        public string ZonesSummary => _zonesSummary;

        [EntityProperty(Id = "uxCategory", Type = DriverEntityValueType.String)]
        public DeviceUxCategory UxCategory => DeviceUxCategory.Amplifier;

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        [EntityCommand(Id = "reconnect", FriendlyName = "Reconnect")]
        public void Reconnect()
        {
            // Not gated by the licence, unlike the device commands below.
            Controller.Restart();
        }

        [EntityCommand(Id = "powerOn", FriendlyName = "Power On")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOn()
        {
            Send(c => c.PowerOn());
        }

        [EntityCommand(Id = "powerOff", FriendlyName = "Power Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOff()
        {
            Send(c => c.PowerOff());
        }

        [EntityCommand(Id = "allZonesOff", FriendlyName = "All Zones Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void AllZonesOff()
        {
            Send(c =>
            {
                // Cada zona só emudece; o aparelho é desligado no fim, a menos que AlwaysOn.
                bool alwaysOn = c.AlwaysOn;
                c.AlwaysOn = true;
                try
                {
                    // A ZoneCount of 0 means unknown, and then all MaxZones zones are switched
                    // off.
                    int count = c.ZoneCount > 0 ? c.ZoneCount : SavageProtocol.MaxZones;
                    for (int z = 1; z <= count; z++) c.SetZonePower(z, false);
                }
                finally
                {
                    // The finally restores the caller's AlwaysOn even if a zone call throws.
                    c.AlwaysOn = alwaysOn;
                }

                // When AlwaysOn was already set, the device stays on and the command reports true;
                // otherwise the result is that of PowerOff.
                return alwaysOn || c.PowerOff();
            });
        }

        [EntityCommand(Id = "refresh", FriendlyName = "Refresh")]
        public void Refresh()
        {
            Send(c => c.RefreshAll());
        }

        [EntityCommand(Id = "checkLicense", FriendlyName = "Check License")]
        public void CheckLicense()
        {
            // Runs without the licence gate, so an unlicensed system can still recheck. The result
            // arrives later through VerdictChanged.
            var check = _license.CheckAsync();
        }

        // ------------------------------------------------------------------
        // Joins
        // ------------------------------------------------------------------

        private void OnStateChanged()
        {
            UpdateProperties();
            int count = Controller.ZoneCount;
            foreach (var zone in _zones)
            {
                // A ZoneCount of 0 marks every zone online while the device is connected; with a
                // count of 4, zones above 4 are offline.
                zone.SetOnline(Controller.IsOnline && (count == 0 || zone.Zone <= count));
                zone.ReloadInputs();
                zone.ApplyState();
            }
        }

        /// <summary>Licence verdict or language changed: status, labels and every zone again.</summary>
        private void OnTextsChanged()
        {
            UpdateProperties();
            // Sends every label again, because the language or the verdict may have changed its
            // text.
            LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
            foreach (var zone in _zones)
            {
                zone.ReloadInputs();
                zone.Refresh();
            }
        }

        private void UpdateProperties()
        {
            var c = Controller;
            string status;
            switch (c.State)
            {
                case SavageState.Connecting:
                    status = Strings.Connecting;
                    break;
                case SavageState.Online:
                    status = Strings.Connected;
                    break;
                case SavageState.Disconnected:
                    // A positive RetrySeconds shows the countdown text; otherwise the plain
                    // disconnected text is shown.
                    status = c.RetrySeconds > 0 ? Strings.RetryIn(c.RetrySeconds) : Strings.Disconnected;
                    break;
                default:
                    status = Strings.NotConfigured;
                    break;
            }

            // When unlicensed, the suffix is added to whatever the connection state is.
            if (!IsLicensed) status += " - " + Strings.CommandsBlocked;
            Set("status", status, ref _status);
            Set("deviceInfo", Strings.DeviceInfo(c.Firmware, c.DevicePowerOn), ref _deviceInfo);
            Set("zonesSummary", Strings.ZonesSummary(c.ZoneCount, c.InputCount), ref _zonesSummary);
        }

        private void Set(string id, string value, ref string field)
        {
            // The comparison is ordinal, so only a real text change reaches the host and repeated
            // UpdateProperties calls stay quiet.
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }
}

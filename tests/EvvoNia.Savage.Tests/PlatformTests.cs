/*
 * Runs SavagePlatformDriver as the host would, against a Peer acting as a 4-zone, 6-input
 * multiroom and an HttpListener that answers licence checks with a fixed status. Create builds
 * both, plus the driver from a temporary copy of DriverData. Serve answers the reads and pushes
 * every frame the driver writes into _frames, which Expect takes in order, while property changes
 * and log lines are queued for assertions. Most tests call Start, which brings the driver online
 * with the licence decided before the link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Savage.CrestronDriver;

namespace EvvoNia.Savage.Tests
{
    /// <summary>The platform as the host drives it, against a test multiroom and licence server.</summary>
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// The suffix the platform status carries while the licence blocks commands.
        /// </summary>
        private const string Blocked = " - commands blocked (license)";
        private readonly Peer _peer = new Peer();
        private readonly BlockingCollection<string> _frames = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _changes = new ConcurrentQueue<string>();
        private readonly HttpListener _http = new HttpListener();
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Starts set, so the licence server answers at once. A test that resets it holds the
        /// licence answer until Serve has accepted a link.
        /// </summary>
        private readonly ManualResetEventSlim _accepted = new ManualResetEventSlim(true);
        private SavagePlatformDriver _platform;

        /// <summary>
        /// Zones are numbered from 1 but listed from index 0.
        /// </summary>
        private ReflectedAttributeDriverEntity Zone(int zone) => _platform.Zones[zone - 1];

        private static string Value(ReflectedAttributeDriverEntity entity, string id) => entity.GetValue(id)?.ToString();

        /// <summary>
        /// Fails the test unless the condition holds within 10 seconds.
        /// </summary>
        private static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

        /// <summary>
        /// The first Configure, with no host, lets the licence verdict settle before any link. The
        /// status then shows the prompt for an address, with the blocked suffix unless the server
        /// answered 200.
        /// </summary>
        private void Start(int licence = 200)
        {
            Create(licence);
            _platform.Configure("", 0, "en");
            _platform.Start();
            Until(() => Value(_platform, "status") == (licence == 200 ? "Enter the multiroom IP" : "Enter the multiroom IP" + Blocked));

            Task.Run(Serve);
            _platform.Configure("127.0.0.1", _peer.Port, "en");
            // With 200 the reads for all four zones must follow, and zone 4's volume reaching 40
            // shows every zone frame was handled. With a refused licence no reads are awaited, and
            // the refusal test later checks that the peer receives no frame at all.
            if (licence == 200)
            {
                Expect("02 03 00", "02 03 18", "02 04 05 01", "02 04 05 02", "02 04 05 03", "02 04 05 04");
                Until(() => Value(Zone(4), "volume") == "40");
            }
        }

        /// <summary>The licence server (answering once the multiroom holds a link) and the platform, not started.</summary>
        private void Create(int licence)
        {
            // HttpListener needs a concrete port, so a free one is taken from a TcpListener bound
            // to port 0 and then released.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _http.Prefixes.Add(url);
            _http.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _http.GetContextAsync();
                    // Each request waits here while _accepted is reset, then gets the fixed status
                    // with an empty body.
                    _accepted.Wait();
                    context.Response.StatusCode = licence;
                    context.Response.Close();
                }
            });

            // Copies the driver's data files into the temporary folder, keeping their relative
            // paths; Dispose deletes the folder.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "DriverData"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(_data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "DriverData"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // Writes the local licence server's address into the copied data.
            File.WriteAllText(Path.Combine(_data, "license-server.txt"), url);
            var resources = new DriverImplementationResources
            {
                Logger = _log.Enqueue, InitLogger = _log.Enqueue,
                Mac = "00:10:7f:00:00:01", InstanceId = "1", SystemType = "test", SystemVersion = "1.0", ProjectName = "tests",
            };
            _platform = new SavagePlatformDriver(resources, _data);
            _platform.Controller.CommandGapMs = 0;
            _platform.Controller.PowerOnDelayMs = 0;
            // Queues every property change of the platform and each zone as "id property = value",
            // such as "zone1 isOn = False".
            foreach (var entity in _platform.Zones.Prepend(_platform))
            {
                string id = entity.ControllerId;
                entity.PropertyChanged += (property, value) => _changes.Enqueue(id + " " + property + " = " + value);
            }
        }

        /// <summary>The multiroom: accepts each link, records each frame and answers the reads (4 zones, 6 inputs, zone 1 on).</summary>
        private void Serve()
        {
            // Handles one link at a time. When Frame or Send throws, for example because the
            // driver closed the link or the 10-second read timeout ran out, the link is dropped
            // and the loop accepts the next one.
            while (true)
            {
                _peer.Accept();
                _accepted.Set();
                try
                {
                    while (true)
                    {
                        string frame = _peer.Frame();
                        _frames.Add(frame);
                        // The general read is answered with firmware 1.2.3 and power on, and the
                        // zone-info read with 6 inputs and 4 zones.
                        if (frame == "02 03 00") _peer.Send(0x02, 0x07, 0x80, 1, 2, 3, 1);
                        if (frame == "02 03 18") _peer.Send(0x02, 0x05, 0x98, 6, 4);
                        if (frame.StartsWith("02 04 05 "))
                        {
                            // The zone number is the hex text after the 9-character prefix. Zone z
                            // reports volume 10 times z, a mute set on zones 2 to 4 only, and raw
                            // input z - 1, which shows as input z.
                            byte z = Convert.ToByte(frame.Substring(9), 16);
                            _peer.Send(FrameTests.ZoneFrame(0x85, z, (byte)(10 * z), (byte)(z == 1 ? 0 : 1), (byte)(z - 1)));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void Expect(params string[] frames)
        {
            foreach (var frame in frames)
            {
                // Each expected frame must arrive within 10 seconds, in the listed order.
                Assert.True(_frames.TryTake(out var sent, 10000), "no frame, expected " + frame);
                Assert.Equal(frame, sent);
            }
        }

        private void Invoke(ReflectedAttributeDriverEntity entity, string command, params (string, object)[] parameters)
        {
            entity.InvokeCommand(command, parameters.ToDictionary(p => p.Item1, p => p.Item2));
        }

        /// <summary>
        /// The status must pass through Connecting... and end at Connected. Zone 3's raw input 2
        /// shows as 3, and its treble of -5 comes from ZoneFrame's fixed bytes.
        /// </summary>
        [Fact]
        public void ConnectShowsStatusDeviceAndEveryZone()
        {
            // The host's order on a first run: the link comes up before the licence answers Ok.
            _accepted.Reset();
            Create(200);
            Task.Run(Serve);
            _platform.Configure("127.0.0.1", _peer.Port, "en");
            _platform.Start();
            Until(() => Value(_platform, "zonesSummary") == "4 zones / 6 inputs");
            Until(() => Value(Zone(4), "volume") == "40");
            Until(() => Value(_platform, "status") == "Connected");
            Assert.Contains("platform status = Connecting...", _changes);
            Assert.Equal("On - Firmware 1.2.3", Value(_platform, "deviceInfo"));
            Assert.Equal("4 zones / 6 inputs", Value(_platform, "zonesSummary"));
            Assert.Equal(new[] { "10", "20", "30", "40" }, Enumerable.Range(1, 4).Select(z => Value(Zone(z), "volume")));
            Assert.Equal("3", Value(Zone(3), "input"));
            Assert.Equal("-5", Value(Zone(3), "treble"));
            Assert.Equal("True", Value(Zone(1), "isOn"));
        }

        [Fact]
        public void PowerOnAndOff()
        {
            Start();
            Invoke(_platform, "powerOff");
            Invoke(_platform, "powerOn");
            Expect("02 04 01 00", "02 04 01 01");
        }

        /// <summary>
        /// allZonesOff mutes zones 1 to 4 in order and then powers the device down.
        /// </summary>
        [Fact]
        public void AllZonesOffMutesEveryZoneThenPowersDown()
        {
            Start();
            Invoke(_platform, "allZonesOff");
            Expect("02 05 17 01 01", "02 05 17 02 01", "02 05 17 03 01", "02 05 17 04 01", "02 04 01 00");
            Assert.Equal("False", Value(Zone(1), "isOn"));
        }

        /// <summary>
        /// A refresh repeats the general and zone reads but not the zone-info read.
        /// </summary>
        [Fact]
        public void RefreshReadsGeneralAndEveryZone()
        {
            Start();
            Invoke(_platform, "refresh");
            Expect("02 03 00", "02 04 05 01", "02 04 05 02", "02 04 05 03", "02 04 05 04");
        }

        /// <summary>
        /// The status reads Connected with the blocked suffix. The commands change nothing (zone 1
        /// is reported off, volume stays 0) and log a Portuguese line, and no frame reaches the
        /// peer within half a second.
        /// </summary>
        [Fact]
        public void RefusedLicenceBlocksEveryCommand()
        {
            Start(403);
            Until(() => Value(_platform, "status") == "Connected" + Blocked);
            Invoke(Zone(1), "turnOn");
            Invoke(Zone(1), "setVolume", ("value", 80));
            Invoke(_platform, "powerOn");
            Assert.Contains("zone1 isOn = False", _changes);
            Assert.Equal("0", Value(Zone(1), "volume"));
            Assert.Contains("comando ignorado (licença)", _log);
            Assert.False(_frames.TryTake(out _, 500));
        }

        /// <summary>
        /// Zone 2 turns on without a power frame because the device already reports power on.
        /// Switching zone 1 off then leaves no zone on, so the device is powered down, and turning
        /// zone 1 back on powers up before unmuting.
        /// </summary>
        [Fact]
        public void ZoneOnOffTogglesAndPowersTheDevice()
        {
            Start();
            Invoke(Zone(2), "turnOn");
            Invoke(Zone(2), "toggle");
            Invoke(Zone(1), "setIsOn", ("value", false));
            Invoke(Zone(1), "turnOn");
            Expect("02 05 17 02 00", "02 05 17 02 01", "02 05 17 01 01", "02 04 01 00", "02 04 01 01", "02 05 17 01 00");
        }

        /// <summary>
        /// Three quick levels show 70 at once but send a single frame with 0x46 (70). volumeUp and
        /// volumeDown send the pulse values 0x82 and 0x81.
        /// </summary>
        [Fact]
        public void VolumeIsDebouncedAndStepped()
        {
            Start();
            foreach (var level in new[] { 50, 60, 70 }) Invoke(Zone(1), "setVolume", ("value", level));
            Assert.Equal("70", Value(Zone(1), "volume"));
            Expect("02 05 12 01 46");
            Invoke(Zone(1), "volumeUp");
            Invoke(Zone(1), "volumeDown");
            Expect("02 05 12 01 82", "02 05 12 01 81");
        }

        /// <summary>
        /// "abc" sends nothing, "3" goes out as 02 and "6" as 05. The tile joins the default name
        /// of input 6 with zone 1's volume of 10%.
        /// </summary>
        [Fact]
        public void InputIsSelectedAndATextThatIsNoNumberSendsNothing()
        {
            Start();
            Invoke(Zone(1), "setInput", ("value", "abc"));
            Invoke(Zone(1), "setInput", ("value", "3"));
            Invoke(Zone(1), "selectInput", ("value", "6"));
            Expect("02 05 16 01 02", "02 05 16 01 05");
            Assert.Equal("6", Value(Zone(1), "input"));
            Assert.Equal("Zone 2 line in • 10%", Value(Zone(1), "tileStatus"));
        }

        /// <summary>
        /// -20 goes out as 0xEC (236 - 256), 10 as 0x0A and 50 as 0x32.
        /// </summary>
        [Fact]
        public void ToneLevels()
        {
            Start();
            Invoke(Zone(2), "setBass", ("value", -20));
            Invoke(Zone(2), "setMid", ("value", 10));
            Invoke(Zone(2), "setTreble", ("value", 50));
            Expect("02 05 13 02 EC", "02 05 14 02 0A", "02 05 15 02 32");
            Assert.Equal("-20", Value(Zone(2), "bass"));
        }

        /// <summary>
        /// From Serve's answers, zone 1 is unmuted with input 1 at 10%, zone 2 is muted and shows
        /// Off, and zone 5, beyond the four reported, shows Offline. A pushed status 1 for zone 3
        /// then shows the protection text, and an all-volumes frame sets zone 1 to 55%.
        /// </summary>
        [Fact]
        public void TileFollowsTheDevicesFrames()
        {
            Start();
            Assert.Equal("Input 1 • 10%", Value(Zone(1), "tileStatus"));
            Assert.Equal("Off", Value(Zone(2), "tileStatus"));
            Assert.Equal("Offline", Value(Zone(5), "tileStatus"));
            Assert.Equal("Zone 3", Value(Zone(3), "deviceLabel"));
            Assert.Equal("True", Value(Zone(4), "onlineIndicator:isOnline"));

            _peer.Send(FrameTests.ZoneFrame(0xC6, 3, 25, 0, 1, 1));
            Until(() => Value(Zone(3), "tileStatus") == "Protection active (short/overcurrent)");
            _peer.Send(0x02, 0x0F, 0x90, 55, 0, 20, 1, 30, 0, 40, 1, 0, 0, 0, 0);
            Until(() => Value(Zone(1), "tileStatus") == "Input 1 • 55%");
        }

        /// <summary>
        /// doCommand runs a zone command by name, and setPropertyValue passes the value as text, so
        /// "30" sends 0x1E.
        /// </summary>
        [Fact]
        public void UiExtensionReachesTheZoneCommands()
        {
            Start();
            Assert.Contains("tileStatus", Value(Zone(1), "extension:uiDefinition"));
            Invoke(Zone(1), "extension:doCommand", ("command", "turnOff"));
            Expect("02 05 17 01 01", "02 04 01 00");
            Invoke(Zone(3), "extension:setPropertyValue", ("property", "volume"), ("value", "30"));
            Expect("02 05 12 03 1E");
        }

        /// <summary>
        /// Configuring again with pt-BR re-raises the labels on the platform and the zones and
        /// translates the status and tile. It also raises DefinitionChanged on zone 1 exactly once.
        /// </summary>
        [Fact]
        public void LanguageChangeResendsLabelsStatusAndInputNames()
        {
            Start();
            Until(() => Value(_platform, "status") == "Connected");
            var definitions = 0;
            Zone(1).DefinitionChanged += () => definitions++;
            Assert.Equal("Bass", Value(Zone(1), "lblBass"));
            _platform.Configure("127.0.0.1", _peer.Port, "pt-BR");
            Assert.Contains("platform lblBass = Graves", _changes);
            Assert.Contains("zone1 lblBass = Graves", _changes);
            Assert.Equal("Conectado", Value(_platform, "status"));
            Assert.Equal("Entrada 1 • 10%", Value(Zone(1), "tileStatus"));
            Assert.Equal(1, definitions);
        }

        [Fact]
        public void DeviceCategoryIsAmplifier()
        {
            Start();
            Assert.Equal("Amplifier", Value(_platform, "uxCategory"));
        }

        /// <summary>
        /// Ends the driver and peer before stopping the licence server and removing the copied
        /// data.
        /// </summary>
        public void Dispose()
        {
            _platform?.Dispose();
            _peer.Dispose();
            _http.Close();
            Directory.Delete(_data, true);
        }
    }
}

/*
 * Drives one SavageController against a Peer on loopback and checks the exact frames it writes and
 * the state it reports. Each test first calls Connect, which points the controller at the peer,
 * accepts its link and consumes the two reads it opens with. Later Frame calls therefore see only
 * the frames the test provokes. Dispose ends the controller before closing the peer's socket.
 */
using System;
using System.Threading;
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.Tests
{
    public class ControllerTests : IDisposable
    {
        private readonly Peer _peer = new Peer();
        /// <summary>
        /// Zero gaps and delays let frames arrive back to back, and the short ReconnectMin keeps
        /// the reconnect test within its waits.
        /// </summary>
        private readonly SavageController _c = new SavageController(null)
        {
            CommandGapMs = 0,
            PowerOnDelayMs = 0,
            ZoneInfoTimeout = TimeSpan.FromMinutes(1),
            ReconnectMin = TimeSpan.FromMilliseconds(100),
        };

        private void Connect()
        {
            _c.Configure("127.0.0.1", _peer.Port);
            _peer.Accept();
            Assert.Equal("02 03 00", _peer.Frame());
            Assert.Equal("02 03 18", _peer.Frame());
        }

        /// <summary>
        /// The 0x98 answer carries 6 inputs and then 2 zones, so exactly zones 1 and 2 are read,
        /// and both counts come from that frame.
        /// </summary>
        [Fact]
        public void ConnectReadsGeneralAndZoneInfoThenEachZone()
        {
            Connect();
            Assert.Equal(SavageState.Online, _c.State);
            _peer.Send(0x02, 0x05, 0x98, 0x06, 0x02);
            Assert.Equal("02 04 05 01", _peer.Frame());
            Assert.Equal("02 04 05 02", _peer.Frame());
            Assert.Equal(2, _c.ZoneCount);
            Assert.Equal(6, _c.InputCount);
        }

        /// <summary>
        /// Switching a zone on sends device power on before clearing that zone's mute, and
        /// switching it off sets the mute before powering down. With AlwaysOn, the frame after the
        /// mute is the refresh's general read, which proves no power-off frame was sent.
        /// </summary>
        [Fact]
        public void ZonePowerOnPowersDeviceFirstAndOffPowersItDownUnlessAlwaysOn()
        {
            Connect();
            Assert.True(_c.SetZonePower(1, true));
            Assert.Equal("02 04 01 01", _peer.Frame());
            Assert.Equal("02 05 17 01 00", _peer.Frame());
            Assert.True(_c.IsZoneOn(1));

            Assert.True(_c.SetZonePower(1, false));
            Assert.Equal("02 05 17 01 01", _peer.Frame());
            Assert.Equal("02 04 01 00", _peer.Frame());

            _c.AlwaysOn = true;
            _c.SetZonePower(1, true);
            Assert.Equal("02 04 01 01", _peer.Frame());
            Assert.Equal("02 05 17 01 00", _peer.Frame());
            _c.SetZonePower(1, false);
            _c.RefreshAll();
            Assert.Equal("02 05 17 01 01", _peer.Frame());
            Assert.Equal("02 03 00", _peer.Frame());
        }

        /// <summary>
        /// While CommandsAllowed returns false, both calls return false and the cached volume stays
        /// 0. The first frame seen afterwards is the allowed volume 20 (0x14), so nothing was
        /// queued during the refusal.
        /// </summary>
        [Fact]
        public void RefusedCommandIsNeitherSentNorApplied()
        {
            Connect();
            _c.CommandsAllowed = () => false;
            Assert.False(_c.SetVolume(1, 10));
            Assert.False(_c.SetZonePower(1, true));
            Assert.Equal(0, _c.Zone(1).Volume);

            _c.CommandsAllowed = () => true;
            Assert.True(_c.SetVolume(1, 20));
            Assert.Equal("02 05 12 01 14", _peer.Frame());
        }

        /// <summary>
        /// After the peer closes, Disconnected must arrive within 10 seconds, and the new link
        /// repeats the same two opening reads.
        /// </summary>
        [Fact]
        public void ReconnectsAfterThePeerCloses()
        {
            Connect();
            var disconnected = new ManualResetEventSlim();
            _c.StateChanged += () => { if (_c.State == SavageState.Disconnected) disconnected.Set(); };
            _peer.Close();
            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(1, _c.RetrySeconds);
            _peer.Accept();
            Assert.Equal("02 03 00", _peer.Frame());
            Assert.Equal("02 03 18", _peer.Frame());
        }

        public void Dispose()
        {
            _c.Dispose();
            _peer.Dispose();
        }
    }
}

/*
 * Feeds raw frames straight into SavageController.HandleFrame, with no socket, and checks the
 * state and events that result. It also checks the frame parser, the byte encodings in
 * SavageProtocol and the texts from Strings and ZoneState. ZoneFrame is shared with PlatformTests,
 * whose test multiroom answers zone reads with it.
 */
using System.Collections.Generic;
using System.Linq;
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.Tests
{
    public class FrameTests
    {
        private readonly SavageController _c = new SavageController(null);

        /// <summary>
        /// Builds a 13-byte zone frame whose tone bytes are fixed: 0xFB is treble -5 as a signed
        /// byte, followed by mid 0 and bass 5. The input argument is the device's zero-based value,
        /// so 1 reads back as Input 2.
        /// </summary>
        internal static byte[] ZoneFrame(byte cmd, byte zone, byte volume, byte mute, byte input, byte status = 0)
        {
            // zone, volume, 0, mute, 0, treble, mid, bass, input 0..5, status
            return new byte[] { 0x02, 0x0D, cmd, zone, volume, 0, mute, 0, 0xFB, 0x00, 0x05, input, status };
        }

        /// <summary>
        /// Byte 6 of each general frame sets the power, and each of the two frames raises
        /// StateChanged once. Bytes 3 to 5 of the 0x80 reply give the firmware text.
        /// </summary>
        [Fact]
        public void GeneralFrameSetsFirmwareAndPower()
        {
            int raised = 0;
            _c.StateChanged += () => raised++;
            _c.HandleFrame(new byte[] { 0x02, 0x07, 0x80, 1, 2, 3, 1 });
            Assert.Equal("1.2.3", _c.Firmware);
            Assert.True(_c.DevicePowerOn);
            _c.HandleFrame(new byte[] { 0x02, 0x07, 0xC1, 1, 2, 3, 0 });
            Assert.False(_c.DevicePowerOn);
            Assert.Equal(2, raised);
        }

        /// <summary>
        /// The frame marks zone 3 as known and lifts ZoneCount to 3, and ZoneChanged reports 3
        /// once. Status 0 reads as on, while the later frame with status 1 reads as off.
        /// </summary>
        [Fact]
        public void ZoneFrameSetsEveryValueAndGrowsTheZoneCount()
        {
            var changed = new List<int>();
            _c.ZoneChanged += changed.Add;
            _c.HandleFrame(ZoneFrame(0x85, 3, 40, 0, 1));
            var z = _c.Zone(3);
            Assert.Equal((true, 40, false, -5, 0, 5, 2), (z.Known, z.Volume, z.Muted, z.Treble, z.Mid, z.Bass, z.Input));
            Assert.True(_c.IsZoneOn(3));
            Assert.Equal(3, _c.ZoneCount);
            Assert.Equal(new[] { 3 }, changed);

            _c.HandleFrame(ZoneFrame(0xC6, 3, 40, 0, 1, 1));
            Assert.False(_c.IsZoneOn(3));
        }

        /// <summary>
        /// After the header come volume and mute pairs for zones 1 to 6 in order. For example, 10/0
        /// gives zone 1 volume 10 unmuted, and 20/1 gives zone 2 volume 20 muted.
        /// </summary>
        [Fact]
        public void AllVolumesFrameSetsVolumeAndMuteOfEachZone()
        {
            _c.HandleFrame(new byte[] { 0x02, 0x0F, 0x90, 10, 0, 20, 1, 30, 0, 40, 1, 50, 0, 60, 1 });
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, Enumerable.Range(1, 6).Select(z => _c.Zone(z).Volume));
            Assert.Equal(new[] { false, true, false, true, false, true }, Enumerable.Range(1, 6).Select(z => _c.Zone(z).Muted));
        }

        /// <summary>
        /// The 0x92 frame for zone 2 does not set the volume itself. The 0x86 status for zone 2
        /// that follows is dropped while zone 1's status is applied, and the 0xC6 frame after that
        /// sets zone 2 to 13.
        /// </summary>
        [Fact]
        public void VolumeConfirmationSkipsOnlyTheNextStatusOfThatZone()
        {
            _c.HandleFrame(new byte[] { 0x02, 0x05, 0x92, 2, 50 });
            _c.HandleFrame(ZoneFrame(0x86, 1, 11, 0, 0));
            _c.HandleFrame(ZoneFrame(0x86, 2, 12, 0, 0));
            Assert.Equal(11, _c.Zone(1).Volume);
            Assert.Equal(0, _c.Zone(2).Volume);
            _c.HandleFrame(ZoneFrame(0xC6, 2, 13, 0, 0));
            Assert.Equal(13, _c.Zone(2).Volume);
        }

        /// <summary>
        /// The FF before the first 02 is dropped, and 02 04 05 waits for its fourth byte. The
        /// trailing 02 03 stays buffered (Buffered 2) until the 00 completes it. The 02 FF pair
        /// yields no frame, and parsing picks up again at the next 02.
        /// </summary>
        [Fact]
        public void ParserJoinsSplitFramesAndResyncsOnBadLength()
        {
            var p = new SavageFrameParser();
            Assert.Empty(p.Push(new byte[] { 0xFF, 0x02, 0x04, 0x05 }, 0, 4));
            var frames = p.Push(new byte[] { 0x01, 0x02, 0x03 }, 0, 3);
            Assert.Equal(new[] { "02 04 05 01" }, frames.Select(SavageProtocol.Hex));
            Assert.Equal(2, p.Buffered);

            frames = p.Push(new byte[] { 0x00, 0x02, 0xFF, 0x02, 0x03, 0x18 }, 0, 6);
            Assert.Equal(new[] { "02 03 00", "02 03 18" }, frames.Select(SavageProtocol.Hex));
        }

        /// <summary>
        /// EQ values go out as signed bytes: -50 is 0xCE (206 - 256) and -1 is 0xFF, while 99 is
        /// sent as 0x32, clamped to 50. Inputs are one-based in the API and zero-based on the wire,
        /// so input 6 becomes 05. Volume pulses put 130 (up) or 129 (down) in the level byte.
        /// </summary>
        [Fact]
        public void ProtocolBytes()
        {
            Assert.Equal("02 05 13 01 CE", SavageProtocol.Hex(SavageProtocol.SetBass(1, -50).Bytes));
            Assert.Equal("02 05 15 02 FF", SavageProtocol.Hex(SavageProtocol.SetTreble(2, -1).Bytes));
            Assert.Equal("02 05 14 03 32", SavageProtocol.Hex(SavageProtocol.SetMid(3, 99).Bytes));
            Assert.Equal(-50, SavageProtocol.ByteToEq(0xCE));
            Assert.Equal("02 05 16 04 00", SavageProtocol.Hex(SavageProtocol.SetInput(4, 1).Bytes));
            Assert.Equal("02 05 16 04 05", SavageProtocol.Hex(SavageProtocol.SetInput(4, 6).Bytes));
            Assert.Equal(130, SavageProtocol.PulseVolume(1, true).Bytes[4]);
            Assert.Equal(129, SavageProtocol.PulseVolume(1, false).Bytes[4]);
        }

        /// <summary>
        /// Language matching ignores case, and both pt-BR and null select Portuguese. An unknown
        /// label id comes back unchanged, which is how the 21 ids with an English text are counted.
        /// DeviceInfo leaves out the power part when power is null and the firmware part when
        /// firmware is null. ZonesSummary drops the inputs when they are 0 and shows the detecting
        /// text while the zone count is 0.
        /// </summary>
        [Fact]
        public void StringsPickTheLanguageAndFormatTexts()
        {
            Assert.Same(Strings.English, Strings.For("EN-us"));
            Assert.Same(Strings.Portuguese, Strings.For("pt-BR"));
            Assert.Same(Strings.Portuguese, Strings.For(null));
            Assert.Equal("Graves", Strings.Portuguese.Label(Constants.lblBass));
            Assert.Equal("Bass", Strings.English.Label(Constants.lblBass));
            Assert.Equal("lblNope", Strings.English.Label("lblNope"));
            Assert.Equal(21, Strings.LabelIds.Distinct().Count(id => Strings.English.Label(id) != id));

            var en = Strings.English;
            Assert.Equal("On - Firmware 1.2.3", en.DeviceInfo("1.2.3", true));
            Assert.Equal("Firmware 1.2.3", en.DeviceInfo("1.2.3", null));
            Assert.Equal("Desligado", Strings.Portuguese.DeviceInfo(null, false));
            Assert.Equal("4 zones / 6 inputs", en.ZonesSummary(4, 6));
            Assert.Equal("4 zonas", Strings.Portuguese.ZonesSummary(4, 0));
            Assert.Equal("Detecting zones...", en.ZonesSummary(0, 6));
            Assert.Equal("Zone 2 line in", en.DefaultInputName(6));

            // True as the second argument picks Portuguese. A code with no text shows as its hex
            // value, so 10 becomes 0x0A.
            Assert.Equal("Both channels stand-by", ZoneState.StatusText(6, false));
            Assert.Equal("Proteção ativada (curto/sobrecorrente)", ZoneState.StatusText(1, true));
            Assert.Equal("Unknown status 0x0A", ZoneState.StatusText(10, false));
        }
    }
}

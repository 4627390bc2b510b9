/*
 * Tests the static helpers of AatProtocol and VolumeMath on plain strings and numbers, with no
 * network. The helpers cut bracketed frames out of a receive buffer, parse answers and the GETALL
 * body, split off a zone number, compare firmware versions and map volume between percent and
 * device levels.
 */
using System.Text;
using EvvoNia.AAT.Core;

namespace EvvoNia.AAT.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ExtractKeepsPartialFramesAndDropsStrayText()
        {
            var buffer = new StringBuilder("noise[R001 PWRGET ON]junk[R001 VOLGET 2 4");
            // Only complete "[...]" frames come back, without their brackets; text outside
            // brackets, such as "noise" and "junk", is dropped.
            Assert.Equal(new[] { "R001 PWRGET ON" }, AatProtocol.Extract(buffer));
            // The unfinished frame stays in the buffer from its '[' onward so the next read can
            // complete it.
            Assert.Equal("[R001 VOLGET 2 4", buffer.ToString());

            buffer.Append("0]tail");
            Assert.Equal(new[] { "R001 VOLGET 2 40" }, AatProtocol.Extract(buffer));
            // "0]" completes the frame as "R001 VOLGET 2 40"; "tail" has no '[' and is discarded,
            // which leaves the buffer empty.
            Assert.Equal(string.Empty, buffer.ToString());
        }

        [Fact]
        public void ExtractDiscardsAnUnfinishedFrameOverTheLimit()
        {
            // One character more than MaxBuffer with no ']': the whole buffer is cleared and
            // nothing is returned.
            var buffer = new StringBuilder("[" + new string('x', AatProtocol.MaxBuffer));
            Assert.Empty(AatProtocol.Extract(buffer));
            Assert.Equal(0, buffer.Length);
        }

        [Fact]
        public void ParseAcceptsOnlyAnswersAndNotices()
        {
            var answer = AatProtocol.Parse("r001 vol+ 2 41");
            Assert.Equal('R', answer.Type);
            // Parsing ignores case, and the +/- of "vol+" is not part of the key; Data is the text
            // after the key.
            Assert.Equal("VOL", answer.Key);
            Assert.Equal("2 41", answer.Data);
            Assert.Equal('N', AatProtocol.Parse("N001 MUTEGET 3 ON").Type);

            // Only R answers and N notices are accepted: T001 is the outgoing command form,
            // "R001GETALL" has no space after the prefix, and null input gives null.
            Assert.Null(AatProtocol.Parse("T001 GETALL"));
            Assert.Null(AatProtocol.Parse("R001GETALL"));
            Assert.Null(AatProtocol.Parse(null));
        }

        [Fact]
        public void ParseGetAllReadsDeviceAndZoneGroups()
        {
            // The body starts after the GETALL word: model, firmware, power, the word IP and the
            // timeout, then groups of seven values per zone (input, volume, mute, bass, treble,
            // balance, standby).
            var all = AatProtocol.ParseGetAll(
                "PMR V2.00 on IP 60 1 40 OFF 7 7 10 OFF x 35 ON 7 7 10 OFF 3 20 ON 9 5 12 OFF 4");
            Assert.Equal("PMR", all.Model);
            Assert.Equal("2.00", all.Firmware);
            Assert.True(all.PowerOn);
            Assert.Equal(60, all.TcpTimeout);

            // The second group has a non-number and is skipped; the third keeps zone 3.
            Assert.Equal(new[] { 1, 3 }, all.Zones.ConvertAll(z => z.Zone));
            var third = all.Zones[1];
            Assert.Equal((3, 20, true, 9, 5, 12),
                (third.Input, third.Volume, third.Muted, third.Bass, third.Treble, third.Balance));
            Assert.False(all.Zones[0].Muted);

            // Power and timeout alone are enough for a result; the lone "1" makes no zone.
            Assert.False(AatProtocol.ParseGetAll("PMR V2.00 OFF IP 60 1").PowerOn);
            // Without IP and the timeout the body is rejected.
            Assert.Null(AatProtocol.ParseGetAll("PMR V2.00 ON"));
        }

        [Fact]
        public void SplitZoneTakesTheLeadingNumber()
        {
            // Blanks are trimmed, the leading digits become the zone and the rest becomes the
            // data; with no leading digits the zone is 0.
            Assert.Equal((3, "ON"), AatProtocol.SplitZone(" 3ON "));
            Assert.Equal((12, "40"), AatProtocol.SplitZone("12 40"));
            Assert.Equal((0, "ON"), AatProtocol.SplitZone("ON"));
        }

        [Fact]
        public void FirmwareComparesNumericGroups()
        {
            // Groups compare as numbers: 13 > 2, so 1.13 is at least 1.2; a missing group counts
            // as equal to 0, so "2" equals "2.0", but "1" is below "1.13".
            Assert.True(AatProtocol.FirmwareAtLeast("1.13", "1.2"));
            Assert.False(AatProtocol.FirmwareAtLeast("1.2", "1.13"));
            Assert.True(AatProtocol.FirmwareAtLeast("2", "2.0"));
            Assert.False(AatProtocol.FirmwareAtLeast("1", "1.13"));
            Assert.Equal("1.10", AatProtocol.FirmwareNumber("V1.10"));
        }

        [Fact]
        public void VolumeMathMapsBothWaysAndCapsTheCeiling()
        {
            // Without the ceiling flag, 50 % of 87 is 43.5, which gives 44.
            Assert.Equal(44, VolumeMath.ToDevice(50, 87, false));
            Assert.Equal(74, VolumeMath.ToDevice(50, 87, true));
            // Anything above 100 % is capped at the maximum level, 87.
            Assert.Equal(87, VolumeMath.ToDevice(150, 87, true));
            Assert.Equal(50, VolumeMath.ToPercent(74, 87, true));
            // 44 of 87 is 50.57 %, which gives 51.
            Assert.Equal(51, VolumeMath.ToPercent(44, 87, false));
            // A maximum of 0 gives 0 instead of a division by zero.
            Assert.Equal(0, VolumeMath.ToPercent(10, 0, false));
            Assert.Equal(9, VolumeMath.MaxDeviceLevel(5, false));
            Assert.Equal(45, VolumeMath.MaxDeviceLevel(10, true));
        }
    }
}

/*
 * Round-trips Packets through Wire.Encode and Wire.TryDecode and checks the decoder's limits. The
 * top member of each enum decodes and one past it is refused. Damaged, badly sized or out-of-range
 * frames return false rather than throwing.
 */
using UnityEngine;
using Xunit;

namespace ZendeRen.Tests
{
    public class WireTests
    {
        static Packet RoundTrip(Packet packet)
        {
            Assert.True(Wire.TryDecode(Wire.Encode(packet), out Packet decoded));
            return decoded;
        }

        [Fact]
        public void EveryMessageKindUpToTheLastIsAcceptedAndNoneAbove()
        {
            Packet correction = RoundTrip(new Packet { Type = Message.GhostPositionCorrection, Round = 3, Number = 7, Position = GhostWorld.PointOf(new Vector3(1, -2, 3)), Flag = true });
            Assert.Equal(Message.GhostPositionCorrection, correction.Type);
            // Positions survive the trip through Point exactly for whole-number coordinates.
            Assert.Equal(new Vector3(1, -2, 3), GhostWorld.VectorOf(correction.Position));
            Assert.True(correction.Flag);
            Assert.Equal(Message.CarryPose, RoundTrip(new Packet { Type = Message.CarryPose, Actor = 1, Target = 2 }).Type);

            byte[] frame = Wire.Encode(correction);
            // Byte 1 holds the message type; one above GhostPositionCorrection is an unknown type.
            frame[1] = (byte)Message.GhostPositionCorrection + 1;
            Assert.False(Wire.TryDecode(frame, out _));
        }

        [Fact]
        public void EnumBoundsAreTheLastMembers()
        {
            // Turret, Locked, Correspondence and Rewarded are the highest values the decoder
            // accepts.
            Packet last = RoundTrip(new Packet { Type = Message.InteractionResult, Ability = Ability.Turret, Failure = Failure.Locked });
            Assert.Equal(Ability.Turret, last.Ability);
            Assert.Equal(Failure.Locked, last.Failure);
            Packet contract = RoundTrip(new Packet { Type = Message.ContractSync, Kind = ContractKind.Correspondence, Status = ContractStatus.Rewarded });
            Assert.Equal(ContractStatus.Rewarded, contract.Status);

            // Encode writes out-of-range values as given; only TryDecode refuses them.
            Assert.False(Wire.TryDecode(Wire.Encode(new Packet { Type = Message.InteractionResult, Ability = Ability.Turret + 1 }), out _));
            Assert.False(Wire.TryDecode(Wire.Encode(new Packet { Type = Message.InteractionResult, Failure = Failure.Locked + 1 }), out _));
            Assert.False(Wire.TryDecode(Wire.Encode(new Packet { Type = Message.ContractSync, Kind = ContractKind.Correspondence + 1 }), out _));
            Assert.False(Wire.TryDecode(Wire.Encode(new Packet { Type = Message.ContractSync, Status = ContractStatus.Rewarded + 1 }), out _));
        }

        [Fact]
        public void MalformedFramesAreRefused()
        {
            byte[] good = Wire.Encode(new Packet { Type = Message.WorldEffect, Ability = Ability.Wall, Text = "boo" });
            Assert.True(Wire.TryDecode(good, out _));

            byte[] truncated = good[..^1];
            byte[] trailing = new byte[good.Length + 1]; good.CopyTo(trailing, 0);
            // Adds an extra zero byte to the end of one copy and raises the protocol byte at index
            // 0 of another.
            byte[] protocol = (byte[])good.Clone(); protocol[0]++;
            // 0xFF can never appear in valid UTF-8, so this text byte makes the frame undecodable.
            byte[] utf8 = Wire.Encode(new Packet { Type = Message.Handshake, Text = "a" }); utf8[^1] = 0xFF;
            byte[] notFinite = Wire.Encode(new Packet { Type = Message.EnergySync, Value = float.NaN });
            // A Y coordinate of 60000 is outside the range the decoder accepts for positions.
            byte[] farAway = Wire.Encode(new Packet { Type = Message.GhostPositionCorrection, Position = new Point(0, 60000, 0) });
            // Null and a short all-zero frame are refused too, along with each damaged frame.
            foreach (byte[] frame in new[] { null, new byte[5], truncated, trailing, protocol, utf8, notFinite, farAway })
                Assert.False(Wire.TryDecode(frame, out Packet packet));
        }
    }
}

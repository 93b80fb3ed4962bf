/*
 * Defines the binary format of the mod's network packets and converts between Packet objects and
 * bytes. Every packet starts with a protocol byte, a message-type byte and a 32-bit round number,
 * followed by a payload that depends on the type. For each type, Payload and ReadPayload must list
 * the same fields in the same order. Packet is one flat record whose fields are reused by
 * different types, and fields a type does not carry keep their defaults. Decoding is strict: a
 * wrong protocol or type, trailing bytes, non-finite or out-of-range numbers, or out-of-range enum
 * bytes all make TryDecode return false.
 */
using System;
using System.IO;
using System.Text;

namespace ZendeRen
{
    internal readonly struct Point
    {
        public readonly float X, Y, Z;
        public Point(float x, float y, float z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Each coordinate must be finite and within ±50000. The default (0,0,0) passes, so types
        /// that carry no point still decode.
        /// </summary>
        public bool Valid => Balance.Finite(X) && Balance.Finite(Y) && Balance.Finite(Z) && Math.Abs(X) <= 50000 && Math.Abs(Y) <= 50000 && Math.Abs(Z) <= 50000;
    }

    /// <summary>
    /// Most fields mean something only for certain Types; the per-type layouts are in Payload.
    /// </summary>
    internal sealed class Packet
    {
        public Message Type;
        public uint Round, Number, Motion;
        public bool Flag, Ready;
        public Ability Ability;
        public Failure Failure;
        public ContractKind Kind;
        public ContractStatus Status;
        public ulong Target, Actor;
        public Point Position, Direction;
        public byte Preset, Progress, Goal;
        public ushort Credits;
        public float Value;
        public double Until;
        public string Text = "";
        public Balance Balance;
    }

    internal static class Wire
    {
        /// <summary>
        /// TryDecode rejects any packet whose first byte differs from this value.
        /// </summary>
        public const byte Protocol = 7;
        /// <summary>
        /// The size limit in bytes used by TryDecode and by the network receiver; Encode does not
        /// check it. A WorldEffect with 240 bytes of text and an Actor comes to
        /// 6+1+4+8+12+12+8+1+241+8 = 301 bytes.
        /// </summary>
        public const int Maximum = 400;
        public const int TextLength = 60;

        public static byte[] Encode(Packet packet)
        {
            using (var memory = new MemoryStream(96))
            using (var writer = new BinaryWriter(memory, Utf8))
            {
                // The header is 6 bytes, which is why the decoder and the receiver require at
                // least 6. BinaryWriter writes numbers little-endian.
                writer.Write(Protocol);
                writer.Write((byte)packet.Type);
                writer.Write(packet.Round);
                Payload(writer, packet);
                // ToArray copies only the bytes written, not the stream's spare capacity.
                return memory.ToArray();
            }
        }

        public static bool TryDecode(byte[] bytes, out Packet packet)
        {
            packet = null;
            if (bytes == null || bytes.Length < 6 || bytes.Length > Maximum) return false;
            // A truncated payload raises EndOfStreamException, which is an IOException. The strict
            // UTF-8 decoder raises DecoderFallbackException on bad text. Both end as a false
            // result.
            try
            {
                using (var memory = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(memory, Utf8))
                {
                    if (reader.ReadByte() != Protocol) return false;
                    var type = reader.ReadByte();
                    // Type bytes above TerminalReceipt's value are rejected before any payload is
                    // read.
                    if (type > (byte)Message.TerminalReceipt) return false;
                    var result = new Packet { Type = (Message)type, Round = reader.ReadUInt32() };
                    ReadPayload(reader, result);
                    // Leftover bytes mean the layout does not match, so the packet is refused. The
                    // other tests reject NaN or infinite numbers and enum bytes above their last
                    // accepted member, which the casts in ReadPayload let through.
                    if (memory.Position != memory.Length || !result.Position.Valid || !result.Direction.Valid ||
                        !Balance.Finite(result.Value) || double.IsNaN(result.Until) || double.IsInfinity(result.Until) ||
                        (byte)result.Ability > (byte)Ability.Carry || (byte)result.Failure > (byte)Failure.Dead ||
                        (byte)result.Kind > (byte)ContractKind.Satellite || (byte)result.Status > (byte)ContractStatus.Active) return false;
                    packet = result;
                    return true;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is DecoderFallbackException)
            { return false; }
        }

        /// <summary>
        /// Writes the fields of one message type. For example, GhostPositionUpdate is the 6-byte
        /// header plus Number 4, Motion 4, Position 12, Value 4 and Flag 1, for 31 bytes. A type
        /// with no case here is header only.
        /// </summary>
        private static void Payload(BinaryWriter w, Packet p)
        {
            switch (p.Type)
            {
                case Message.Handshake: case Message.HandshakeResponse: WriteText(w, p.Text); break;
                case Message.ConfigSync: WriteBalance(w, p.Balance); break;
                case Message.RoundStateSync: w.Write(p.Flag); w.Write(p.Ready); break;
                case Message.Toggle:
                    w.Write(p.Number); w.Write(p.Flag); w.Write(p.Ready); PointOut(w, p.Position); PointOut(w, p.Direction); w.Write(p.Value); break;
                case Message.GhostModeResult:
                // GhostModeResult and GhostPositionCorrection share one layout.
                case Message.GhostPositionCorrection: w.Write(p.Number); w.Write(p.Motion); w.Write(p.Flag); w.Write(p.Ready); PointOut(w, p.Position); break;
                case Message.GhostVoiceWindow: w.Write(p.Target); w.Write(p.Motion); PointOut(w, p.Position); w.Write(p.Until); w.Write(p.Flag); break;
                case Message.TerminalReceipt: w.Write(p.Number); break;
                case Message.GhostEntrance: w.Write(p.Number); w.Write(p.Target); PointOut(w, p.Position); w.Write(p.Value); w.Write(p.Flag); break;
                case Message.GhostStateSync: w.Write(p.Flag); w.Write(p.Number); w.Write(p.Motion); w.Write(p.Target); PointOut(w, p.Position); w.Write(p.Value); w.Write(p.Until); break;
                case Message.CarryPose: w.Write(p.Actor); w.Write(p.Target); w.Write(p.Number); w.Write(p.Motion); PointOut(w, p.Position); w.Write(p.Value); break;
                case Message.GhostPositionUpdate: w.Write(p.Number); w.Write(p.Motion); PointOut(w, p.Position); w.Write(p.Value); w.Write(p.Flag); break;
                case Message.InteractionRequest: w.Write(p.Number); w.Write(p.Motion); w.Write((byte)p.Ability); w.Write(p.Target); PointOut(w, p.Position); PointOut(w, p.Direction); w.Write(p.Preset); WriteText(w, p.Text); break;
                case Message.InteractionResult: w.Write((byte)p.Ability); w.Write((byte)p.Failure); w.Write(p.Value); break;
                case Message.EnergySync: w.Write(p.Value); break;
                case Message.CooldownSync: w.Write((byte)p.Ability); w.Write(p.Value); break;
                case Message.ContractSync: case Message.ContractProgress: w.Write(p.Number); w.Write((byte)p.Kind); w.Write((byte)p.Status); w.Write(p.Progress); w.Write(p.Goal); w.Write(p.Credits); break;
                case Message.RewardNotification: w.Write(p.Credits); w.Write(p.Flag); break;
                // Actor is appended only for Carry, and the reader tests the same condition. So
                // the Ability byte written first decides the packet's length.
                case Message.WorldEffect: w.Write((byte)p.Ability); w.Write(p.Number); w.Write(p.Target); PointOut(w, p.Position); PointOut(w, p.Direction); w.Write(p.Until); w.Write(p.Preset); WriteText(w, p.Text); if (p.Ability == Ability.Carry) w.Write(p.Actor); break;
            }
        }

        /// <summary>
        /// Must mirror Payload exactly. Enum bytes are cast without a check here, and TryDecode
        /// validates them after the whole payload has been read.
        /// </summary>
        private static void ReadPayload(BinaryReader r, Packet p)
        {
            switch (p.Type)
            {
                case Message.Handshake: case Message.HandshakeResponse: p.Text = ReadText(r); break;
                case Message.ConfigSync: p.Balance = ReadBalance(r); break;
                case Message.RoundStateSync: p.Flag = r.ReadBoolean(); p.Ready = r.ReadBoolean(); break;
                case Message.Toggle:
                    p.Number = r.ReadUInt32(); p.Flag = r.ReadBoolean(); p.Ready = r.ReadBoolean(); p.Position = PointIn(r); p.Direction = PointIn(r); p.Value = r.ReadSingle(); break;
                case Message.GhostModeResult:
                case Message.GhostPositionCorrection: p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Flag = r.ReadBoolean(); p.Ready = r.ReadBoolean(); p.Position = PointIn(r); break;
                case Message.GhostVoiceWindow: p.Target = r.ReadUInt64(); p.Motion = r.ReadUInt32(); p.Position = PointIn(r); p.Until = r.ReadDouble(); p.Flag = r.ReadBoolean(); break;
                case Message.TerminalReceipt: p.Number = r.ReadUInt32(); break;
                case Message.GhostEntrance: p.Number = r.ReadUInt32(); p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Value = r.ReadSingle(); p.Flag = r.ReadBoolean(); break;
                case Message.GhostStateSync: p.Flag = r.ReadBoolean(); p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Value = r.ReadSingle(); p.Until = r.ReadDouble(); break;
                case Message.CarryPose: p.Actor = r.ReadUInt64(); p.Target = r.ReadUInt64(); p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Position = PointIn(r); p.Value = r.ReadSingle(); break;
                case Message.GhostPositionUpdate: p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Position = PointIn(r); p.Value = r.ReadSingle(); p.Flag = r.ReadBoolean(); break;
                case Message.InteractionRequest: p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Ability = (Ability)r.ReadByte(); p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Direction = PointIn(r); p.Preset = r.ReadByte(); p.Text = ReadText(r); break;
                case Message.InteractionResult: p.Ability = (Ability)r.ReadByte(); p.Failure = (Failure)r.ReadByte(); p.Value = r.ReadSingle(); break;
                case Message.EnergySync: p.Value = r.ReadSingle(); break;
                case Message.CooldownSync: p.Ability = (Ability)r.ReadByte(); p.Value = r.ReadSingle(); break;
                case Message.ContractSync: case Message.ContractProgress: p.Number = r.ReadUInt32(); p.Kind = (ContractKind)r.ReadByte(); p.Status = (ContractStatus)r.ReadByte(); p.Progress = r.ReadByte(); p.Goal = r.ReadByte(); p.Credits = r.ReadUInt16(); break;
                case Message.RewardNotification: p.Credits = r.ReadUInt16(); p.Flag = r.ReadBoolean(); break;
                case Message.WorldEffect: p.Ability = (Ability)r.ReadByte(); p.Number = r.ReadUInt32(); p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Direction = PointIn(r); p.Until = r.ReadDouble(); p.Preset = r.ReadByte(); p.Text = ReadText(r); if (p.Ability == Ability.Carry) p.Actor = r.ReadUInt64(); break;
            }
        }

        /// <summary>
        /// The length prefix is one byte and is capped at 240 encoded bytes, not characters, so 80
        /// three-byte characters already reach it. Longer text throws out of Encode, which catches
        /// nothing. The strict encoder also throws on an unpaired surrogate.
        /// </summary>
        private static void WriteText(BinaryWriter w, string s)
        {
            var bytes = Utf8.GetBytes(s ?? "");
            if (bytes.Length > 240) throw new InvalidDataException();
            w.Write((byte)bytes.Length);
            w.Write(bytes);
        }

        private static string ReadText(BinaryReader r)
        {
            // WriteText never writes a prefix above 240, so one is treated as corrupt. ReadBytes
            // returns fewer bytes at the end of the stream, and that short read is reported the
            // same way.
            var count = r.ReadByte();
            if (count > 240) throw new EndOfStreamException();
            var bytes = r.ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }

        private static Point PointIn(BinaryReader r) => new Point(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static void PointOut(BinaryWriter w, Point p)
        {
            // Twelve bytes in X, Y, Z order, matching the read order in PointIn.
            w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
        }

        private static void WriteBalance(BinaryWriter w, Balance b)
        {
            // The order must match ReadBalance: seven booleans, seven floats, Cap, then four
            // values for each entry in b.Rules.
            w.Write(b.Enabled); w.Write(b.RequireAll); w.Write(b.Noise); w.Write(b.CustomWall); w.Write(b.CustomTerminal); w.Write(b.Contracts); w.Write(b.Deferred);
            w.Write(b.Speed); w.Write(b.Boost); w.Write(b.MaxEnergy); w.Write(b.Regeneration); w.Write(b.Recovery); w.Write(b.WallSeconds); w.Write(b.LightSeconds); w.Write(b.Cap);
            foreach (var r in b.Rules) { w.Write(r.Enabled); w.Write(r.Cost); w.Write(r.Cooldown); w.Write(r.Range); }
        }

        private static Balance ReadBalance(BinaryReader r)
        {
            // Each float goes through Balance.Clamp with its bounds, such as Speed 1 to 22 or
            // LightSeconds 0.5 to 5. Cap is bounded by Min and Max, so 20000 becomes 10000 and -5
            // becomes 0.
            var b = new Balance
            {
                Enabled = r.ReadBoolean(), RequireAll = r.ReadBoolean(), Noise = r.ReadBoolean(), CustomWall = r.ReadBoolean(), CustomTerminal = r.ReadBoolean(), Contracts = r.ReadBoolean(), Deferred = r.ReadBoolean(),
                Speed = Balance.Clamp(r.ReadSingle(), 1, 22, 7), Boost = Balance.Clamp(r.ReadSingle(), 1, 3, 1.8f), MaxEnergy = Balance.Clamp(r.ReadSingle(), 1, 500, 100), Regeneration = Balance.Clamp(r.ReadSingle(), 0, 30, 2), Recovery = Balance.Clamp(r.ReadSingle(), 0, 60, 3), WallSeconds = Balance.Clamp(r.ReadSingle(), 5, 60, 30), LightSeconds = Balance.Clamp(r.ReadSingle(), .5f, 5, 5), Cap = Math.Max(0, Math.Min(10000, r.ReadInt32()))
            };
            // The rule count comes from the new Balance's own Rules array, so both ends must agree
            // on its length or the trailing-bytes check fails.
            for (var i = 0; i < b.Rules.Length; i++) b.Rules[i] = new AbilityRule(r.ReadBoolean(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return b;
        }

        /// <summary>
        /// Writes no byte-order mark, and throws on invalid sequences instead of replacing them,
        /// which TryDecode turns into a rejected packet.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }
}

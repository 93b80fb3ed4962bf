/*
 * Byte-backed enums and timing constants shared across the ghost code: abilities, contract kinds
 * and states, failure reasons, ghost modes, movement flags, voice effects and message kinds. Most
 * members carry explicit numbers, so reordering them keeps their values. Ability has no explicit
 * numbers, so its values follow declaration order.
 */
using System;

namespace ZendeRen
{
    /// <summary>
    /// Values run from Door = 0 to Turret = 8 in the order listed, so inserting a member shifts
    /// every later one.
    /// </summary>
    enum Ability : byte { Door, Knock, Light, Wall, Terminal, Teleport, Carry, Valve, Turret }

    enum ContractKind : byte
    {
        Warning = 0,
        Containment = 1,
        LostAndFound = 2,
        Signal = 3,
        Correspondence = 4
    }

    enum ContractStatus : byte
    {
        Active = 0,
        Completed = 1,
        Failed = 2,
        Expired = 3,
        Rewarded = 4
    }

    enum Failure : byte
    {
        None = 0,
        Unavailable = 1,
        Target = 2,
        Energy = 3,
        Cooldown = 4,
        Position = 5,
        Limit = 6,
        Locked = 7
    }

    enum GhostMode : byte
    {
        Alive = 0,
        VanillaSpectator = 1,
        GhostActive = 2,
        RoundTransition = 3,
        Disabled = 4
    }

    /// <summary>
    /// Each member is its own bit, so states combine: Walking | Crouching is 9, and LadderMoving
    /// takes the top bit of the byte.
    /// </summary>
    [Flags]
    enum GhostMotion : byte
    {
        None = 0,
        Walking = 1,
        Sprinting = 2,
        Sideways = 4,
        Crouching = 8,
        Jumping = 16,
        Falling = 32,
        Ladder = 64,
        LadderMoving = 128
    }

    /// <summary>
    /// Both durations are in seconds; RevealSeconds is a double and LampSeconds a float.
    /// </summary>
    static class GhostTiming
    {
        public const double RevealSeconds = 15d;
        public const float LampSeconds = 5f;
    }

    enum GhostVoiceEffect : byte
    {
        Muffled = 1,
        Crackle = 2,
        Metallic = 3
    }

    enum Message : byte
    {
        Handshake = 0,
        HandshakeResponse = 1,
        ConfigSync = 2,
        RoundStateSync = 3,
        Toggle = 4,
        GhostStateSync = 5,
        GhostPositionUpdate = 6,
        InteractionRequest = 7,
        InteractionResult = 8,
        EnergySync = 9,
        CooldownSync = 10,
        ContractSync = 11,
        ContractProgress = 12,
        RewardNotification = 13,
        WorldEffect = 14,
        TerminalReceipt = 15,
        GhostEntrance = 16,
        GhostVoiceWindow = 17,
        GhostModeResult = 18,
        CarryPose = 19,
        GhostVoiceCue = 20,
        GhostPositionCorrection = 21
    }
}

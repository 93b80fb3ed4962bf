/*
 * Checks rules that need no network: wall text, ghost energy, key clashes, ghost state priority
 * and the reward ledger. Config writes the given INI text to a fresh temp .cfg file and loads
 * ModConfig from it. Each test therefore sees only its own settings plus defaults.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using Xunit;

namespace ZendeRen.Tests
{
    public class RuleTests
    {
        static ModConfig Config(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cfg");
            File.WriteAllText(path, text);
            return new ModConfig(new ConfigFile(path, false));
        }

        [Fact]
        public void WallTextIsCleanedAndBounded()
        {
            // Control characters drop out and whitespace runs collapse to single spaces, so the
            // padded input reduces to "help me".
            Assert.True(WallText.TryNormalize("  help\u0007 \t me\n ", out string text));
            Assert.Equal("help me", text);
            Assert.False(WallText.TryNormalize(" \u0001\t ", out _));
            Assert.False(WallText.TryNormalize(null, out _));
            // The limit is not in UTF-8 bytes: TextLength two-byte letters pass, while one ASCII
            // character over fails.
            Assert.True(WallText.TryNormalize(new string('я', Wire.TextLength), out _));
            Assert.False(WallText.TryNormalize(new string('a', Wire.TextLength + 1), out _));
        }

        [Fact]
        public void EnergyRegeneratesOnlyAfterTheRecoveryDelay()
        {
            Balance rules = Config("[GhostEnergy]\nRegenerationPerSecond = 2\nRecoveryDelay = 3\n").Snapshot();
            GhostEnergy energy = new GhostEnergy(rules, 0);
            Assert.Equal(Failure.None, energy.Check(Ability.Knock, 10));
            // A knock at time 10 costs 5, taking 100 down to 95.
            energy.Commit(Ability.Knock, 10);
            Assert.Equal(95f, energy.Value);
            // At time 12 the knock is still cooling down, and the failed check spends nothing.
            Assert.Equal(Failure.Cooldown, energy.Check(Ability.Knock, 12));
            Assert.Equal(95f, energy.Value);
            energy.Advance(15);
            // With delay 3, regeneration starts at 13; by 15 it adds 2 × 2 = 4, giving 99.
            Assert.Equal(99f, energy.Value);
            energy.Advance(100);
            // Energy is capped at the maximum of 100.
            Assert.Equal(100f, energy.Value);
            Assert.Equal(Failure.Unavailable, new GhostEnergy(Config("[DoorKnocking]\nEnabled = false\n").Snapshot(), 0).Check(Ability.Knock, 1));
            // A starting energy of 4 is below the knock cost of 5, so the check fails on energy.
            Assert.Equal(Failure.Energy, new GhostEnergy(Config("[GhostEnergy]\nMaximumAndStartingEnergy = 4\n").Snapshot(), 0).Check(Ability.Knock, 1));
        }

        [Fact]
        public void ToggleKeyNeverSharesTheDropKey()
        {
            // Toggle set to the same key as DropCarriedItem falls back to H.
            Assert.Equal(Key.H, Config("[Input]\nToggle = G\nDropCarriedItem = G\n").Toggle.Value);
            Assert.Equal(Key.G, Config("[Input]\nToggle = G\nDropCarriedItem = F\n").Toggle.Value);
        }

        [Fact]
        public void GhostStateFollowsItsPriorities()
        {
            // Each case turns off one later condition; the first false argument decides the mode,
            // so the argument order is the priority order.
            Assert.Equal(GhostMode.Alive, GhostState.Resolve(false, true, true, true));
            Assert.Equal(GhostMode.RoundTransition, GhostState.Resolve(true, false, true, true));
            Assert.Equal(GhostMode.Disabled, GhostState.Resolve(true, true, false, true));
            Assert.Equal(GhostMode.VanillaSpectator, GhostState.Resolve(true, true, true, false));
            Assert.Equal(GhostMode.GhostActive, GhostState.Resolve(true, true, true, true));
        }

        [Fact]
        public void RewardsPayCompletedContractsOnceUnderTheCap()
        {
            RewardLedger ledger = new RewardLedger();
            Contract open = new Contract(1, 1, ContractKind.LostAndFound) { MarkedItem = 5 };
            // An open LostAndFound contract with a marked item is at progress 1 and pays nothing.
            Assert.Equal(1, open.Progress);
            Assert.Equal(0, ledger.Reserve(open, 100));
            open.Status = ContractStatus.Completed;
            Assert.Equal(2, open.Progress);
            // Completed, it reaches progress 2 and pays 20 under a cap of 30.
            Assert.Equal(20, ledger.Reserve(open, 30));
            // A contract already paid pays 0 on a second Reserve.
            Assert.Equal(0, ledger.Reserve(open, 30));
            // A completed Warning pays 10, bringing the round's total to the cap of 30.
            Assert.Equal(10, ledger.Reserve(new Contract(2, 1, ContractKind.Warning) { Status = ContractStatus.Completed }, 30));
            ledger.Reset();
            // Reset clears paid contracts and the spent total, so the first contract pays 20
            // again.
            Assert.Equal(20, ledger.Reserve(open, 100));
        }
    }
}

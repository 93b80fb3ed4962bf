/*
 * Starts the plug-in as its loader would and checks the runtime and Harmony patches it installs.
 * Destroying the object removes them, and a disabled ghost mode sets up neither. Parallel tests
 * are turned off for the assembly, since tests share static state such as Plugin.Runtime,
 * BepInEx.Paths and the global Harmony patch list.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeRen.Tests
{
    public class StartTests
    {
        // Starts the plug-in as the loader does, with its config under a fresh folder.
        internal static Plugin Start(string config = null)
        {
            // A fresh temp root keeps one test's config file from leaking into the next.
            string root = Path.Combine(Path.GetTempPath(), "zenderen-" + Guid.NewGuid().ToString("N"));
            BepInEx.Paths.SetRoot(root);
            if (config != null)
            {
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg"), config);
            }
            // Adding the component starts the plug-in; callers must destroy the object to undo its
            // patches.
            return new GameObject("BepInEx").AddComponent<Plugin>();
        }

        [Fact]
        public void StartCreatesRuntimeAndAppliesPatchesUntilDestroyed()
        {
            Plugin plugin = Start();
            Assert.NotNull(Plugin.Runtime);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "KillPlayer" && Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
            UnityEngine.Object.DestroyImmediate(plugin.gameObject);
            Assert.Null(Plugin.Runtime);
            // No patch owned by the plug-in's id may remain after destruction.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
        }

        [Fact]
        public void DisabledGhostModeLeavesThePluginIdle()
        {
            Plugin plugin = Start("[General]\nEnableGhostMode = false\n");
            // With ghost mode disabled, no runtime is created and no patches are installed.
            Assert.Null(Plugin.Runtime);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
            UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        }
    }
}

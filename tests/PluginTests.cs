// The plugin run as example/ runs it: added to a GameObject, driven by the engine stand-in's
// frames, with time stopped through the game's TimeStop stand-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private Component plugin;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own log that catches
        /// every Console line, the stub's audio lines included. The static timeScale is set back to
        /// 1 because an earlier test may have left it changed.
        /// </summary>
        public PluginTests()
        {
            Console.SetOut(log);
            Time.timeScale = 1f;
        }

        public void Dispose()
        {
            // FindObjectsOfType returns a copied array, so destroying objects inside this loop
            // does not disturb it. Destroying the plugin this way also runs its OnDestroy.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Object))) UnityEngine.Object.Destroy(o);
            // Removes the patches made under the plugin's id, so the next test does not inherit
            // this test's patches of Init.
            new Harmony("tests").UnpatchAll("com.yourname.timestopsounds");
        }

        // Each test loads the DLL afresh, as a new game would, so the plugin's static clip list
        // starts empty.
        private void Start(string config, string dir = null)
        {
            // The file is written before the plugin is added because the stub's BaseUnityPlugin
            // reads it in its constructor.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/com.yourname.timestopsounds.cfg", config);
            string dll = Path.Combine(dir ?? AppContext.BaseDirectory, "TimeStopSounds.dll");
            // A load context of its own lets the same path be loaded again. The default context
            // would hand back the assembly it already holds.
            Assembly assembly = new AssemblyLoadContext(null).LoadFromAssemblyPath(dll);
            plugin = new GameObject().AddComponent(assembly.GetType("TimeStopSounds.TimeStopSounds"));
            // Six frames (0.1 × 60) run here. StartLoadsTheSoundsBesideTheDllAndPatchesInit checks
            // the log right after this, so the loading must be logged within these frames.
            Run(0.1f);
        }

        private static void Run(float seconds)
        {
            // The frame count is rounded, not truncated. In float, 0.55 × 60 can land just under
            // 33, and Math.Round still gives 33 frames.
            for (int i = 0; i < Math.Round(seconds * 60f); i++) PlayerLoop.RunFrame(1f / 60f);
        }

        private static void StopTime()
        {
            // Calls Init itself, unlike the bare spawn in PollPlaysOncePerNewTimeStop, which
            // reaches the plugin without Init.
            new GameObject().AddComponent<TimeStop>().Init();
        }

        private string[] Played()
        {
            // Gives the clip names in the order the stub's AudioSource printed them.
            return Regex.Matches(log.ToString(), @"PlayOneShot (\S+)").Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void StartLoadsTheSoundsBesideTheDllAndPatchesInit()
        {
            Start("");
            Assert.Contains("Patched TimeStop.Init", log.ToString());
            Assert.Matches(@"Loaded sound1\.mp3 \(1\.15s\)[\s\S]*Loaded sound2\.mp3 \(1\.66s\)[\s\S]*Loaded sound3\.mp3 \(2\.16s\)", log.ToString());
        }

        [Fact]
        public void InitPlaysTheNextClip()
        {
            Start("");
            StopTime();
            Assert.Equal(new[] { "sound1.mp3" }, Played());
        }

        [Fact]
        public void PollPlaysOncePerNewTimeStop()
        {
            Start("");
            StopTime();
            Run(3f);
            Assert.Single(Played());
            // After 3 s the first stop has played once. A TimeStop spawned with no Init call must
            // still be caught and played within 0.2 s (12 frames).
            new GameObject().AddComponent<TimeStop>();
            Run(0.2f);
            Assert.Equal(new[] { "sound1.mp3", "sound2.mp3" }, Played());
        }

        [Fact]
        public void ClipsPlayInTurn()
        {
            Start("");
            for (int i = 0; i < 4; i++)
            {
                StopTime();
                Run(3f);
            }
            // Four stops over three clips wrap back to the first clip.
            Assert.Equal(new[] { "sound1.mp3", "sound2.mp3", "sound3.mp3", "sound1.mp3" }, Played());
        }

        [Fact]
        public void FreezeHoldsForClipPlusHalfSecondThenRestoresTheSavedScale()
        {
            Start("");
            Time.timeScale = 0.5f;
            StopTime();
            Run(1f);
            // Game code resuming time during the freeze.
            Time.timeScale = 1f;
            // sound1 lasts 1.15 s, so the freeze should end at 1.65 s. At 1 + 0.55 = 1.55 s it
            // must still hold, even though timeScale was set to 1; at 1.75 s it is over, and the
            // 0.5 saved at the stop comes back.
            Run(0.55f);
            Assert.Equal(0f, Time.timeScale);
            Run(0.2f);
            Assert.Equal(0.5f, Time.timeScale);
            // A scale of 0 at the stop is expected to end as 1, not 0.
            Time.timeScale = 0f;
            StopTime();
            Run(3f);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void OverlayIsDrawnEachFrameOnlyWhileFrozen()
        {
            Start("");
            StopTime();
            // 95 frames come to about 1.58 s, which is under 1.65 s, so each of these frames must
            // draw the overlay. Six more frames reach about 1.68 s, after the freeze.
            for (int i = 0; i < 95; i++)
            {
                PlayerLoop.RunFrame(1f / 60f);
                Assert.True(GL.ScreenInverted());
            }
            Run(0.1f);
            Assert.False(GL.ScreenInverted());
        }

        [Fact]
        public void ConfigSetsVolumeWithinRangeAndTurnsEffectsOff()
        {
            Start("[Audio]\nVolume = 0.5\n[Effect]\nFreezeGame = false\nInvertColors = false\n");
            StopTime();
            Run(0.1f);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(GL.ScreenInverted());
            Run(3f);
            ((BaseUnityPlugin)plugin).Config.Bind("Audio", "Volume", 1f, "").Value = 3f;
            StopTime();
            Assert.Matches(@"at volume 0\.50[\s\S]*at volume 1\.00", log.ToString());
        }

        [Fact]
        public void DestroyingThePluginMidFreezeRestoresTimeScale()
        {
            Start("");
            StopTime();
            Run(0.1f);
            Assert.Equal(0f, Time.timeScale);
            // The stub's Destroy calls OnDestroy at once, so the scale is checked with no frame
            // run.
            UnityEngine.Object.Destroy(plugin);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void MissingOrBrokenSoundsAreSkippedAndTheRestPlay()
        {
            // The path ends in a slash because the paths below are joined by plain concatenation.
            // The folder gets no sound2.mp3 and a sound1.mp3 that holds only text.
            string dir = Directory.CreateTempSubdirectory().FullName + "/";
            File.Copy(AppContext.BaseDirectory + "TimeStopSounds.dll", dir + "TimeStopSounds.dll");
            File.Copy(AppContext.BaseDirectory + "sound3.mp3", dir + "sound3.mp3");
            File.WriteAllText(dir + "sound1.mp3", "not an mp3");
            Start("", dir);
            Assert.Contains("Could not load " + dir + "sound1.mp3", log.ToString());
            Assert.Contains("Missing sound file: " + dir + "sound2.mp3", log.ToString());
            StopTime();
            Assert.Equal(new[] { "sound3.mp3" }, Played());
            Directory.Delete(dir, true);
        }
    }
}

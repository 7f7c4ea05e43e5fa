/*
 * Plays one of up to three MP3 clips from the plugin's folder whenever a TimeStop object appears,
 * and while the clip lasts it can hold Time.timeScale at zero and draw an inverted-color overlay.
 * Two triggers feed PlayNext: a Harmony postfix on TimeStop.Init, and a 0.1 s poll in Update that
 * compares the instance IDs of live TimeStop objects with those seen on the previous poll.
 * PlayNext throttles, rotates through the loaded clips and calls StartFreeze. Update counts the
 * freeze down in real time, and EndFreeze writes the saved time scale back. Clips load
 * asynchronously, so a trigger that comes before any clip has loaded only logs a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace TimeStopSounds
{
    [BepInPlugin("com.yourname.timestopsounds", "Time Stop Sounds", "1.0.0")]
    public class TimeStopSounds : BaseUnityPlugin
    {
        /// <summary>
        /// Lets the static Harmony postfix reach the running plugin.
        /// </summary>
        private static TimeStopSounds instance;
        private static readonly string[] FileNames = { "sound1.mp3", "sound2.mp3", "sound3.mp3" };
        /// <summary>
        /// Re-sorted by name after each load, so play order does not depend on which load finishes
        /// first.
        /// </summary>
        private static readonly List<AudioClip> clips = new List<AudioClip>();
        /// <summary>
        /// Instance IDs of the TimeStop objects found on the previous poll.
        /// </summary>
        private readonly HashSet<int> knownIds = new HashSet<int>();
        private AudioSource source;
        private ConfigEntry<float> volume;
        private ConfigEntry<bool> freezeGame;
        private ConfigEntry<bool> invertColors;
        /// <summary>
        /// Starts at -1 so the first poll logs its count, even when that count is zero.
        /// </summary>
        private int lastCount = -1;
        /// <summary>
        /// Set far in the past so the first trigger clears the 0.5 s throttle in PlayNext.
        /// </summary>
        private float lastPlayTime = -100f;
        private int nextIndex = 0;
        private float pollTimer = 0f;
        private bool frozen;
        private float freezeRemaining;
        private float savedTimeScale = 1f;
        private Material invertMat;
        private bool invertFailedLogged = false;

        private void Awake()
        {
            instance = this;
            // Keep the plugin object alive across scene loads
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            volume = Config.Bind("Audio", "Volume", 1f,
                new ConfigDescription("Volume of the time stop sound (0 to 1)", new AcceptableValueRange<float>(0f, 1f)));
            freezeGame = Config.Bind("Effect", "FreezeGame", true, "Freeze the game while the clip plays");
            invertColors = Config.Bind("Effect", "InvertColors", true, "Invert the screen colors while the clip plays");

            EnsureSource();

            string dir = Path.GetDirectoryName(Info.Location);
            foreach (string name in FileNames)
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path))
                {
                    // Each file loads in its own coroutine, and they can complete in any order.
                    StartCoroutine(LoadClip(path));
                }
                else
                {
                    Logger.LogWarning("Missing sound file: " + path);
                }
            }

            // Also hook TimeStop.Init
            try
            {
                var harmony = new Harmony("com.yourname.timestopsounds");
                var target = AccessTools.Method(typeof(TimeStop), "Init");
                // The postfix is found by name, and it takes no parameters. If Init is not found,
                // the exception from this block is caught below, and polling remains the only
                // trigger.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(TimeStopSounds), "OnTimeStopInit"));
                Logger.LogInfo("Patched TimeStop.Init");
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to patch TimeStop.Init: " + e);
            }
        }

        private void OnDestroy()
        {
            Logger.LogWarning("Time Stop Sounds plugin object was destroyed");
            // Puts the time scale back so the game is not left frozen.
            if (frozen) EndFreeze();
        }

        private void EnsureSource()
        {
            // Safe to call repeatedly; PlayNext calls it again before every play.
            if (source != null) return;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // These keep the clip audible when the listener is paused and unaffected by the global
            // listener volume; only the configured Volume scales it.
            source.ignoreListenerPause = true;
            source.ignoreListenerVolume = true;
        }

        private void Update()
        {
            if (frozen)
            {
                // Set again every frame so that other code cannot resume time during the clip.
                if (freezeGame.Value) Time.timeScale = 0f;
                // Real time is used because the scaled delta is zero while frozen.
                freezeRemaining -= Time.unscaledDeltaTime;
                if (freezeRemaining <= 0f) EndFreeze();
            }

            // Poll for TimeStop objects spawning, covers paths that skip Init
            pollTimer += Time.unscaledDeltaTime;
            // Update still runs at timeScale 0, so polling and the countdown go on during a
            // freeze.
            if (pollTimer < 0.1f) return;
            pollTimer = 0f;
            try
            {
                UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsOfType(typeof(TimeStop));
                if (objs.Length != lastCount)
                {
                    Logger.LogInfo("TimeStop object count: " + objs.Length);
                    lastCount = objs.Length;
                }
                bool anyNew = false;
                HashSet<int> current = new HashSet<int>();
                foreach (UnityEngine.Object o in objs)
                {
                    int id = o.GetInstanceID();
                    current.Add(id);
                    // With the previous poll at {5} and this one at {5, 9}, 9 is new and triggers
                    // a play. Going from {5, 9} back to {5} triggers nothing.
                    if (!knownIds.Contains(id)) anyNew = true;
                }
                knownIds.Clear();
                // Keeps only the IDs of live objects.
                foreach (int id in current) knownIds.Add(id);
                // Plays at most once per poll, however many new objects appear.
                if (anyNew) PlayNext("new TimeStop object");
            }
            catch (Exception e)
            {
                Logger.LogWarning("TimeStop polling failed: " + e.Message);
            }
        }

        private void LateUpdate()
        {
            // Runs after other scripts' Update calls, so the zero time scale holds for the rest of
            // the frame.
            if (frozen && freezeGame.Value) Time.timeScale = 0f;
        }

        private void StartFreeze(float duration)
        {
            if (frozen) return;
            // If time is already stopped, 1 is saved instead, so EndFreeze does not restore a
            // frozen game.
            savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            // A 3.2 s clip gives a 3.7 s freeze.
            freezeRemaining = duration + 0.5f;
            frozen = true;
            if (freezeGame.Value) Time.timeScale = 0f;
            Logger.LogInfo("Freeze started for " + freezeRemaining.ToString("F2") + "s (saved timeScale " + savedTimeScale.ToString("F2") + ")");
        }

        private void EndFreeze()
        {
            frozen = false;
            // The saved scale is written back even when FreezeGame is off.
            Time.timeScale = savedTimeScale;
            Logger.LogInfo("Freeze ended, timeScale restored to " + savedTimeScale.ToString("F2"));
        }

        private void OnGUI()
        {
            if (!frozen || !invertColors.Value) return;
            // OnGUI runs for several events each frame, and drawing only on Repaint draws the
            // overlay once.
            if (Event.current.type != EventType.Repaint) return;
            if (invertMat == null)
            {
                Shader sh = Shader.Find("Hidden/Internal-Colored");
                if (sh == null)
                {
                    if (!invertFailedLogged)
                    {
                        Logger.LogWarning("Could not find shader for color inversion");
                        invertFailedLogged = true;
                    }
                    return;
                }
                invertMat = new Material(sh);
                invertMat.hideFlags = HideFlags.HideAndDontSave;
                // With a white source, the blend gives 1 - destination. A pixel of (0.2, 0.6, 1.0)
                // becomes (0.8, 0.4, 0.0).
                invertMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusDstColor);
                invertMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                invertMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                invertMat.SetInt("_ZWrite", 0);
                invertMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            GL.PushMatrix();
            invertMat.SetPass(0);
            // In ortho space 0 to 1 spans the screen, so the quad below covers all of it.
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(0, 1, 0);
            GL.Vertex3(1, 1, 0);
            GL.Vertex3(1, 0, 0);
            GL.End();
            GL.PopMatrix();
        }

        private IEnumerator LoadClip(string path)
        {
            // UnityWebRequest needs a file URI, not a bare path.
            string url = new Uri(path).AbsoluteUri;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                // A failed load adds nothing, so the rotation simply has fewer clips.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Logger.LogError("Could not load " + path + ": " + req.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = Path.GetFileName(path);
                clips.Add(clip);
                // Ordinal, case-insensitive sorting puts the files in the order sound1, sound2,
                // sound3.
                clips.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
                Logger.LogInfo("Loaded " + clip.name + " (" + clip.length.ToString("F2") + "s)");
            }
        }

        private void PlayNext(string reason)
        {
            Logger.LogInfo("Time stop trigger: " + reason);
            if (clips.Count == 0)
            {
                Logger.LogWarning("No clips are loaded");
                return;
            }
            // A trigger within 0.5 s of the last play, or during a freeze, is dropped. Clips never
            // overlap, and a poll and Init firing for the same object play only once.
            if (Time.realtimeSinceStartup - lastPlayTime < 0.5f) return;
            if (frozen) return;
            lastPlayTime = Time.realtimeSinceStartup;
            try
            {
                EnsureSource();
                // Taking the modulo again keeps the index valid if the clip count changes between
                // plays. With two clips and nextIndex 1, clips[1] plays and nextIndex becomes 0.
                AudioClip clip = clips[nextIndex % clips.Count];
                nextIndex = (nextIndex + 1) % clips.Count;
                source.PlayOneShot(clip, volume.Value);
                Logger.LogInfo("Playing " + clip.name + " (listener volume " + AudioListener.volume.ToString("F2") + ", source volume " + volume.Value.ToString("F2") + ")");
                // The freeze lasts as long as the clip.
                StartFreeze(clip.length);
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to play sound: " + e);
            }
        }

        private static void OnTimeStopInit()
        {
            // Skips triggers that come before Awake has set the instance.
            if (instance == null) return;
            instance.PlayNext("TimeStop.Init");
        }
    }
}

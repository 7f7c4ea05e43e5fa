// Stand-in for the Unity engine, which is not to be had here: only the members that the plugin,
// the game's TimeStop stand-in and example/ call. PlayerLoop.RunFrame plays the engine's frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLayer;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave }
    public enum EventType { Repaint }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        public string name;
        public HideFlags hideFlags;

        public Object()
        {
            live.Add(this);
        }

        public int GetInstanceID()
        {
            return id;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return live.Where(type.IsInstanceOfType).ToArray();
        }

        /// <summary>
        /// This stub removes the object and calls OnDestroy at once, unlike Unity, which destroys
        /// it later, after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (live.Remove(obj) && obj is MonoBehaviour) ((MonoBehaviour)obj).Call("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// This stub calls only Awake, never OnEnable or Start, unlike Unity, which also runs those
        /// before the component's first Update.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            if (c is MonoBehaviour) ((MonoBehaviour)c).Call("Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> routines = new List<IEnumerator>();

        /// <summary>
        /// In this stub a routine is resumed every frame whatever it yields, unlike Unity, which
        /// waits on yielded instructions such as WaitForSeconds or an async operation.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // As in the engine, a coroutine runs at once up to its first yield.
            if (routine.MoveNext()) routines.Add(routine);
        }

        internal void Call(string method)
        {
            // The engine calls these messages by name, private or not.
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }
    }

    public static class PlayerLoop
    {
        // Runs one frame of the given real length, as the engine's player loop does.
        public static void RunFrame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            GL.NewFrame();
            // This stub resumes coroutines before Update and sends OnGUI once with only a Repaint
            // event, unlike Unity, which resumes them after Update and may call OnGUI several
            // times a frame.
            MonoBehaviour[] all = Object.live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in all)
            {
                b.routines.RemoveAll(r => !r.MoveNext());
            }
            Event.current = new Event { type = EventType.Repaint };
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (MonoBehaviour b in all)
                {
                    // A behaviour destroyed earlier in this frame gets no more calls.
                    if (Object.live.Contains(b)) b.Call(message);
                }
            }
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float unscaledDeltaTime;
        public static float realtimeSinceStartup;
    }

    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public enum AudioType { MPEG }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Component
    {
        public bool playOnAwake;
        public float spatialBlend;
        public bool ignoreListenerPause;
        public bool ignoreListenerVolume;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // There is no audio device: the line tells what would be heard.
            Console.WriteLine("[Audio] PlayOneShot " + clip.name + " at volume " + volumeScale.ToString("F2"));
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public struct Color
    {
        public static Color white;
    }

    public class Shader : Object
    {
        /// <summary>
        /// This stub returns a new shader for any name, unlike Unity, which returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        /// <summary>
        /// The shader is ignored in this stub.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public void SetInt(string property, int value)
        {
            ints[property] = value;
        }

        public int GetInt(string property)
        {
            return ints.GetValueOrDefault(property);
        }

        public void SetPass(int pass)
        {
            GL.material = this;
        }
    }

    // Draws nothing: it keeps what the current frame drew, so that a caller can tell what was seen.
    public static class GL
    {
        public const int QUADS = 7;
        private static readonly List<float[]> vertices = new List<float[]>();
        internal static Material material;
        private static bool ortho;

        internal static void NewFrame()
        {
            vertices.Clear();
            material = null;
            ortho = false;
        }

        // True when this frame drew an inverting quad over the whole screen.
        public static bool ScreenInverted()
        {
            return material != null && ortho
                && material.GetInt("_SrcBlend") == (int)BlendMode.OneMinusDstColor
                && material.GetInt("_DstBlend") == (int)BlendMode.Zero
                && vertices.Min(v => v[0]) <= 0f && vertices.Max(v => v[0]) >= 1f
                && vertices.Min(v => v[1]) <= 0f && vertices.Max(v => v[1]) >= 1f;
        }

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadOrtho()
        {
            ortho = true;
        }

        public static void Begin(int drawMode)
        {
        }

        public static void Color(Color color)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
            vertices.Add(new[] { x, y, z });
        }

        public static void End()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, OneMinusDstColor }
    public enum CullMode { Off }
    public enum CompareFunction { Always }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, DataProcessingError }

        internal string url;
        internal AudioClip clip;
        public Result result;
        public string error;

        public object SendWebRequest()
        {
            // Reads and decodes the whole file now, so the request is done once sent.
            try
            {
                float[] buffer = new float[4096];
                long samples = 0;
                int read;
                using (MpegFile mp3 = new MpegFile(new Uri(url).LocalPath))
                {
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) samples += read;
                    clip = new AudioClip { length = (float)samples / mp3.Channels / mp3.SampleRate };
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            // This stub returns null, unlike Unity, which returns an async operation to wait on.
            return null;
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { url = uri };
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request)
        {
            return request.clip;
        }
    }
}

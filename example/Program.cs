// The start: plays the host's part. It loads the plugin as BepInEx does, runs the game's frames
// at 60 a second and stops time twice, as the game does: once through TimeStop.Init, once by
// only spawning a TimeStop.
using System;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            new GameObject().AddComponent<TimeStopSounds.TimeStopSounds>();
            for (int frame = 0; frame < 60 * 8; frame++)
            {
                if (frame == 60)
                {
                    Console.WriteLine("Game: TimeStop.Init");
                    new GameObject().AddComponent<TimeStop>().Init();
                }
                if (frame == 300)
                {
                    Console.WriteLine("Game: a TimeStop spawns without Init");
                    new GameObject().AddComponent<TimeStop>();
                }
                PlayerLoop.RunFrame(1f / 60f);
                if (frame % 30 == 0)
                {
                    Console.WriteLine("t=" + Time.realtimeSinceStartup.ToString("F2") + "s timeScale " + Time.timeScale.ToString("F2") + ", overlay " + (GL.ScreenInverted() ? "drawn" : "none"));
                }
            }
        }
    }
}

// Stand-in for the game's TimeStop: the game calls Init when it stops time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TimeStop : MonoBehaviour
{
    // Kept out of callers' code so that a Harmony patch of Init is seen by every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
    }
}

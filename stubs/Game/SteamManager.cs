// Stand-in of the game's SteamManager (Assembly-CSharp): starts Steam when the game starts and pumps its
// callbacks every frame, as the game does. The mod finds it by name only (src/FinalAscentAuth.cs).
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; private set; }

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
        Initialized = SteamAPI.Init();
    }

    private void Update()
    {
        if (Initialized) SteamAPI.RunCallbacks();
    }
}

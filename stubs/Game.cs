// Stand-in for the game's own classes that Card Table patches and reads: its input, its
// painter, its singletons, the lobby code, the player panel and the task list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T I => _instance != null ? _instance : _instance = Object.FindAnyObjectByType<T>();
}

public class NetworkSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T I => _instance != null ? _instance : _instance = Object.FindAnyObjectByType<T>();
}

public class InputManager : MonoSingleton<InputManager>
{
    public bool IsMouseButton0Down { get; private set; }

    // Not inlined, so a patch on it takes hold when the frame calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
    }
}

public class QuadPainterGPU : MonoBehaviour
{
    public bool IsActive = true;
    /// <summary>How many frames have painted.</summary>
    public int Strokes;
    // The point the last frame painted at, in screen fractions; x of -1 is no point.
    private Vector2 previousUV = new Vector2(-1f, -1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsActive || !Input.GetMouseButton(0))
        {
            previousUV.x = -1f;
            return;
        }
        previousUV = new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
        Strokes++;
    }
}

public class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    public string LobbyCode;
}

public class TaskManager : MonoSingleton<TaskManager>
{
    public bool IsWriting;
}

public class PlayerController : MonoBehaviour
{
    public TMP_Text PlayerNameText;
}

public class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public List<string> PlayerSteamIDs = new List<string>();
    public List<PlayerController> PlayerControllers = new List<PlayerController>();
}

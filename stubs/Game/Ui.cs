// Stand-in for the game's classes: the HUD's loading screen, on-screen messages (printed to the
// console), the game session's player profile and the graphics settings singleton.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    // Black while there is no player or the player is teleporting, then fades out over a second.
    public CanvasGroup m_loadingScreen;

    void Awake()
    {
        instance = this;
        if (m_loadingScreen != null) return;
        var screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update() { UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateBlackScreen(Player player, float dt)
    {
        if (player == null || player.IsDead() || player.IsTeleporting())
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = 1f;
            return;
        }
        m_loadingScreen.alpha = Mathf.Max(0f, m_loadingScreen.alpha - dt);
        if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool insertFront = false, bool localize = true)
    {
        Console.WriteLine("[Message] " + text);
    }
}

public class PlayerProfile
{
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;

    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

// Exists only where graphics do (not on a dedicated server).
public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance { get; private set; }

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
}

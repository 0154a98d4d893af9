// Stand-in for the game's raids (RandEventSystem), beds, creature AI, areas, ships, equipment, the
// camera's shake, the on-screen message types, and music and ambient sound (MusicMan, AudioMan).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class RandomEvent
{
    public string m_name = "";
    public string m_forceEnvironment = "";
    public float m_duration = 60f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public void ResetRandomEvent() => m_randomEvent = null;
    public string GetEnvOverride() => m_randomEvent != null && !string.IsNullOrEmpty(m_randomEvent.m_forceEnvironment) ? m_randomEvent.m_forceEnvironment : null;

    /// <summary>
    /// The position argument is ignored in this stub; the game's RandEventSystem also records where
    /// the event takes place.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos) => m_randomEvent = ev;
}

public class Bed : MonoBehaviour
{
    // Lying down needs no enemy within 20 m.
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        // This stub checks only for enemies nearby; the game's Bed also checks ownership, a fire
        // nearby, a roof and wetness before the player can lie down.
        if (!(human is Player player) || !CheckEnemies(player)) return false;
        player.AttachStart();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckEnemies(Player human)
    {
        if (!Character.GetAllCharacters().Any(c => c && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < 20f)) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
        return false;
    }
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_areas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;

    private void Awake() => s_areas.Add(this);
    private void OnDestroy() => s_areas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_areas.FirstOrDefault(a => a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Ship : MonoBehaviour
{
    private static Ship s_localShip;
    public bool m_windControlActive;
    public static Ship GetLocalShip() => s_localShip;
    public bool IsWindControllActive() => m_windControlActive;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shakeIntensity;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // A shake weakens with distance and dies away in a second.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d < range) m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - d / range));
    }

    // Public: a plugin names it (nameof), as against the game's publicized assembly.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LateUpdate() => m_shakeIntensity = Mathf.MoveTowards(m_shakeIntensity, 0f, Time.deltaTime);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MusicMan : MonoBehaviour
{
    [System.Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
    }

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public AudioSource m_musicSource;
    public AudioMixerGroup m_musicMixer;
    private NamedMusic m_currentMusic;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => UpdateMusic(Time.deltaTime);

    public void TriggerMusic(string name) => m_currentMusic = m_music.FirstOrDefault(m => m.m_name == name);

    // The current music plays at its own volume.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMusic(float dt)
    {
        // Here the first clip starts looping at once with no fade; the game's MusicMan fades music
        // in and out.
        if (!m_musicSource || m_currentMusic == null) return;
        if (m_musicSource.clip != m_currentMusic.m_clips.FirstOrDefault())
        {
            m_musicSource.clip = m_currentMusic.m_clips.FirstOrDefault();
            m_musicSource.loop = true;
            m_musicSource.Play();
        }
        m_musicSource.volume = m_currentMusic.m_volume;
    }
}

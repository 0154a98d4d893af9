// Stand-in for the game's characters: Character (walking on the ground, slowed by the water it
// wades in; health, level, faction, damage with resistances), Humanoid and the local Player with
// its build pieces, bed, shelter and biome.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, AshlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_head;
    public ZNetView m_nview;
    protected int m_level = 1;
    protected static readonly List<Character> s_characters = new List<Character>();
    public CapsuleCollider m_collider;
    public float m_runSpeed = 4f;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_collider = GetComponent<CapsuleCollider>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Walking: the character moves along m_moveDir at its run speed and stays on the ground; where
    // water covers its feet, the liquid slows it.
    protected virtual void FixedUpdate()
    {
        m_currentVel = Vector3.zero;
        if (m_moveDir == Vector3.zero) return;
        float speed = m_runSpeed;
        if (WaterVolume.GetWaterLevel(transform.position) > transform.position.y) ApplyLiquidResistance(ref speed);
        m_currentVel = m_moveDir.normalized * speed;
        Vector3 p = transform.position + m_currentVel * Time.fixedDeltaTime;
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        transform.position = p;
    }

    // Public: plugins name it (nameof), as against the game's publicized assembly. Water as deep as
    // the character is tall takes a tenth of its speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLiquidResistance(ref float speed)
    {
        float depth = WaterVolume.GetWaterLevel(transform.position).GetValueOrDefault() - transform.position.y;
        speed *= 1f - 0.1f * Mathf.Clamp01(depth / m_collider.height);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => false;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public float GetHealth() => m_health;
    public Vector3 GetHeadPoint() => m_head ? m_head.position : transform.position + Vector3.up * 1.8f;

    // The hit after this character's resistances lowers its health.
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        hit = hit.Clone();
        hit.ApplyResistance(m_damageModifiers, out _);
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public PieceTable m_buildPieces;
    private bool m_inBed;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => p && Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public ZDOID GetZDOID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable();
    }

    public List<Piece> GetBuildPieces() => m_buildPieces ? m_buildPieces.m_availablePieces : null;

    // Equipping a build tool (the hammer) makes its piece table the one the player builds from.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance.GetBiome(transform.position);
    public bool InIntro() => false;
    public bool InInterior() => transform.position.y > 3000f;

    // Under a roof: something solid above the head.
    public bool InShelter() =>
        Physics.Raycast(GetHeadPoint(), Vector3.up, out _, 30f, LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore);

    public bool InBed() => m_inBed;
    public void AttachStart() => m_inBed = true;
    public void AttachStop() => m_inBed = false;

    // What the player sees on screen goes to the console.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (Console.instance) Console.instance.Print("[" + type + "] " + Localization.instance.Localize(msg));
    }
}

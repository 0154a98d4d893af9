// Stand-in for the game's characters: Character (walking on the ground, slowed by the water it
// wades in; health, level, faction, damage with resistances; body, eye, look direction, tamed),
// Humanoid and the local Player with its build pieces, bed, shelter, biome, teleporting over frames
// and custom data.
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
    public Transform m_eye;
    [System.NonSerialized] public Rigidbody m_body;
    protected Vector3 m_lookDir = Vector3.forward;
    private bool m_tamed;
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
        m_body = GetComponent<Rigidbody>();
        m_lookDir = transform.forward;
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
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public Vector3 GetCenterPoint() => GetComponent<Collider>() is Collider c ? c.bounds.center : transform.position;
    public Vector3 GetLookDir() => m_lookDir;

    // The body turns to face the flat look direction.
    public void SetLookDir(Vector3 dir, float transitionTime)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        m_lookDir = dir.normalized;
        var flat = Vector3.ProjectOnPlane(dir, Vector3.up);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
    }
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
    public GameObject m_placementGhost;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public float m_teleportCooldown;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public float m_maxAirAltitude;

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
    public static bool IsPlacementGhost(GameObject obj) => m_localPlayer && obj && m_localPlayer.m_placementGhost == obj;

    // The player has come into the world (the game's spawn); nothing more happens here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    // Starts a teleport; the move happens in UpdateTeleport. Refused while one runs or for 2 s after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateTeleport(Time.fixedDeltaTime);
    }

    // After 2 s the player stands at the target; the teleport ends once the area there is ready
    // (or after 8 s), on the floor where there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_body) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = transform.position.y;
        SetLookDir(m_teleportTargetRot * Vector3.forward, 0f);
        if (m_teleportTimer <= 8f && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        if (ZoneSystem.instance.FindFloor(m_teleportTargetPos, out float height)) transform.position = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
        m_teleportTimer = 0f;
        m_teleporting = false;
        ResetCloth();
    }

    public void ResetCloth() { }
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

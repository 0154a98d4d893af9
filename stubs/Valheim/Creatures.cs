// Stand-in for the game's creatures and what moves them: BaseAI (follow a target or hunt the nearest
// player, else keep to the spawn point), AnimalAI/MonsterAI, Tameable, Projectile (flies by its velocity), ShieldGenerator,
// and SpawnSystem (one per loaded zone: spawns its creatures around the players in its zone).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 4f;
    public float m_randomMoveRange = 10f;
    public Vector3 m_spawnPoint;
    public List<Vector3> m_path = new List<Vector3>();
    public GameObject m_follow;
    public bool m_huntPlayer;
    [NonSerialized] public ZNetView m_nview;
    protected Character m_character;
    private Vector3? m_randomMoveTarget;
    private Vector3? m_patrolPoint;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position) : transform.position;
    }

    // Walks to the followed target or, hunting, to the nearest player, else back within range of its patrol or spawn point.
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsOwner() || !m_character || !m_character.m_body) return;
        Vector3 home = m_patrolPoint ?? m_spawnPoint;
        m_randomMoveTarget ??= home;
        GameObject target = m_follow ? m_follow : m_huntPlayer ? Player.GetClosestPlayer(transform.position, float.MaxValue)?.gameObject : null;
        Vector3 goal = target ? target.transform.position : m_randomMoveTarget.Value;
        float stop = target ? 3f : (Utils.DistanceXZ(transform.position, home) > m_randomMoveRange ? 1f : float.MaxValue);
        var dir = Vector3.ProjectOnPlane(goal - transform.position, Vector3.up);
        m_path.Clear();
        if (dir.magnitude <= stop) { m_character.m_body.linearVelocity = Vector3.zero; return; }
        m_path.Add(goal);
        m_character.m_body.linearVelocity = dir.normalized * m_walkSpeed;
        m_character.SetLookDir(dir, 0f);
    }

    public void ResetRandomMovement() => m_randomMoveTarget = null;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint ?? Vector3.zero;
        return m_patrolPoint.HasValue;
    }

    public void SetPatrolPoint() => m_patrolPoint = transform.position;

    // Players, tames and the peaceful factions keep the peace; the rest fight whom they are not.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a.m_faction == b.m_faction) return false;
        if ((a.IsTamed() && b.IsPlayer()) || (b.IsTamed() && a.IsPlayer())) return false;
        return !new[] { a.m_faction, b.m_faction }.Any(f => f == Character.Faction.AnimalsVeg || f == Character.Faction.Dverger);
    }
}

public class AnimalAI : BaseAI { }

public class MonsterAI : BaseAI { }

public class Tameable : MonoBehaviour
{
    public Player m_rider;

    public bool HaveRider() => m_rider;

    public void Tame() => GetComponent<Character>().SetTamed(true);

    // Using a tame makes it follow the user, or stay.
    public void Command(Player user)
    {
        var ai = GetComponent<BaseAI>();
        if (GetComponent<Character>().IsTamed()) ai.m_follow = ai.m_follow ? null : user.gameObject;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public bool m_didHit;
    [NonSerialized] public Vector3 m_startPoint;
    [NonSerialized] public bool m_haveStartPoint;
    [NonSerialized] public bool m_hasLeftShields = true;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity)
    {
        // The owner is ignored here, while the game's Projectile keeps it as the one who fired.
        m_vel = velocity;
        m_hasLeftShields = !ShieldGenerator.IsInsideShield(transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_didHit) return;
        m_vel += Vector3.down * (m_gravity * Time.fixedDeltaTime);
        transform.position += m_vel * Time.fixedDeltaTime;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        if ((m_ttl -= Time.fixedDeltaTime) < 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public float m_radius = 10f;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point) => s_instances.Any(s => Vector3.Distance(s.transform.position, point) < s.m_radius);
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public int m_maxSpawned = 1;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    // The spawns of a running random event; there are no random events here.
    public List<SpawnData> m_eventSpawners = new List<SpawnData>();
    private readonly List<Player> m_nearPlayers = new List<Player>();
    private float m_timer;

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < 4f) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawning()
    {
        m_nearPlayers.Clear();
        GetPlayersInZone(m_nearPlayers);
        if (m_nearPlayers.Count == 0) return;
        UpdateSpawnList(m_spawners, false);
        UpdateSpawnList(m_eventSpawners, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetPlayersInZone(List<Player> players)
    {
        var zone = ZoneSystem.GetZone(transform.position);
        players.AddRange(Player.GetAllPlayers().Where(p => ZoneSystem.GetZone(p.transform.position) == zone));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, bool eventSpawners)
    {
        foreach (var spawn in spawners)
        {
            // Only the enabled flag and the biome gate a spawn here, while the game's spawner also
            // weighs spawn chance, time of day and spawn interval.
            if (!spawn.m_enabled || (spawn.m_biome & WorldGenerator.instance.GetBiome(transform.position)) == 0) continue;
            string name = spawn.m_prefab.name;
            if (Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, transform.position) < 100f) >= spawn.m_maxSpawned) continue;
            if (FindBaseSpawnPoint(spawn, m_nearPlayers, out var spawnCenter, out _))
                Instantiate(spawn.m_prefab, spawnCenter, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }

    // A good point at the spawn distance from one of the players in the zone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        for (int i = 0; i < 10; i++)
        {
            targetPlayer = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
            spawnCenter = targetPlayer.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(spawn.m_spawnRadiusMin, spawn.m_spawnRadiusMax);
            if (IsSpawnPointGood(spawn, ref spawnCenter)) return true;
        }
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        return false;
    }

    // On loaded ground of the spawn's biome, away from every player; the point is put on the ground.
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        // Only loading, biome and player distance are tested here, while the game also rejects
        // points by terrain checks such as altitude and ground tilt.
        if (!ZoneSystem.instance.IsZoneLoaded(spawnPoint) || (spawn.m_biome & WorldGenerator.instance.GetBiome(spawnPoint)) == 0) return false;
        var p = spawnPoint;
        if (Player.GetAllPlayers().Any(pl => Vector3.Distance(pl.transform.position, p) < spawn.m_spawnRadiusMin)) return false;
        spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        return true;
    }
}

/*
 * Runs the blood moon across server and clients from one per-frame Tick. The server rebuilds its
 * list of players in the world each frame. It sends each player horde spawn requests at random and
 * sends one champion request per event seed. Each client turns the requests it receives into
 * spawns chosen from its own biome and tags them in their ZDO. Every 2 s, each peer's owner scan
 * removes tagged mobs once the moon ends or the event reaches Recovery. During the bonus phase the
 * same scan raises ordinary creatures' levels and restores them afterwards, with level, size and
 * modifiers going through StarLevelCompat.
 */
using System.Collections.Generic;
using System.Linq;
using NaturalForces.Compat;
using UnityEngine;

namespace NaturalForces.BloodMoon;

/// <summary>
/// Der Blutmond selbst: Anrücken, Spawnen, Hochstufen, Champion, Schlafverbot und Abzug.
///
/// Der Server entscheidet, wann und bei welchem Spieler etwas passiert, und schickt die Anfrage an
/// dessen Client. Der Client setzt sie um: Er wählt anhand seines Bioms die Gegner und sucht den Spawnpunkt.
/// </summary>
public static class BloodMoonController
{
    public const string RpcSpawnRequest    = "NF_BloodSpawnReq";   // Ziel: Spieler (Client), die Spawns
    public const string RpcChampionArrived = "NF_ChampionArrived"; // Ziel: Server
    /// <summary>
    /// Kind is the first int in a spawn request package; OnSpawnRequest only checks for
    /// KindChampion, so any other value is handled as a horde.
    /// </summary>
    const int KindHorde = 0, KindChampion = 1;

    /// <summary>
    /// ZdoSpawned marks mobs created by Spawn, which IsHordeMob and the cleanup rely on. ZdoStar
    /// marks a creature whose level the blood moon already handled. ZdoBaseLevel keeps its level
    /// from before the bonus: -1 for spawned mobs, 0 once reset.
    /// </summary>
    const string ZdoSpawned = "nf_bm_spawn";
    const string ZdoStar = "nf_bm_star";
    const string ZdoBaseLevel = "nf_bm_base";

    // ---------- Server ----------
    static readonly List<long> _targets = new List<long>();
    /// <summary>
    /// The event seed of the last champion request and the unscaled time it was sent; together they
    /// make the request fire once per event seed and give up waiting after 20 s.
    /// </summary>
    static int _championRequestedSeed;
    static float _championRequestTime;

    /// <summary>
    /// Null whenever no event is active or the active definition has no blood moon; every server,
    /// owner and bed check reads null as no blood moon.
    /// </summary>
    public static BloodMoonProfile ActiveProfile
    {
        get
        {
            var ev = NaturalForces.Core.EventDirector.Current;
            if (!ev.IsActive) return null;
            return ev.Definition?.BloodMoon;
        }
    }
    /// <summary>
    /// Needs the config switch plus a phase the profile marks as blocking (Intensify, Peak or
    /// Fading in the default profile).
    /// </summary>
    public static bool BedsBlocked => ActiveProfile != null
                                      && Plugin.BlockBedsDuringBloodMoon.Value
                                      && ActiveProfile.BlocksBeds(NaturalForces.Core.EventDirector.Current.Phase);

    /// <summary>
    /// Called every frame on every peer; each step checks its own role (server, ZDO owner, local
    /// player), so the same call serves host, dedicated server and client.
    /// </summary>
    public static void Tick()
    {
        ServerSchedule();
        OwnerScan();
        KickOutOfBed();
    }

    static void ServerSchedule()
    {
        // Only the server schedules; clients return here at once.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        var p = ActiveProfile; if (p == null) return;
        var ev = NaturalForces.Core.EventDirector.Current;
        var prog = ev.PhaseProgress(NaturalForces.Core.EventDirector.Now, NaturalForces.Core.EventDirector.DayLengthSec);

        // Rebuilt every frame: the host's own routed id when the server is not dedicated and has a
        // local player, plus each peer that has a character in the world.
        _targets.Clear();
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            _targets.Add(ZRoutedRpc.instance.m_id);
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer != null && peer.m_characterID != ZDOID.None) _targets.Add(peer.m_uid);

        // Champion: einmal pro Nacht, wenn der Mond steht, an einen zufälligen Spieler — idempotent gemerkt.
        if (Plugin.BloodMoonChampion.Value && ev.Phase == NaturalForces.Core.EventPhase.Peak && !ev.ChampionArrived && _targets.Count > 0)
        {
            // Noch keine Ankunft gemeldet: Seed aendern = neue Anfrage, alter Wert = auf der letzten warten, hoechstens 20 s.
            if (_championRequestedSeed != ev.Seed) { _championRequestedSeed = ev.Seed; _championRequestTime = Time.unscaledTime; SendRequest(_targets[UnityEngine.Random.Range(0, _targets.Count)], KindChampion, 1); }
            else if (Time.unscaledTime - _championRequestTime > 20f)
                NaturalForces.Core.EventDirector.SetChampionArrived();
        }

        // A rate of zero outside late Intensify and Peak ends scheduling for this frame.
        float rate = p.SpawnsPerMinute(ev.Phase, prog);
        if (rate <= 0f) return;
        // Per-frame chance per target: 6 spawns a minute at 60 fps gives 6/60 × 1/60 ≈ 0.0017,
        // about one request every ten seconds per player. Each hit asks for one mob with 35%
        // probability, otherwise 2 or 3, because the integer Range excludes its upper bound.
        float chance = rate / 60f * Time.deltaTime;
        // Spawnanfragen an jedes Ziel; welche Gegner kommen, entscheidet dessen Biom.
        foreach (var t in _targets)
            if (UnityEngine.Random.value < chance)
                SendRequest(t, KindHorde, UnityEngine.Random.value < 0.35f ? 1 : UnityEngine.Random.Range(2, 4));
    }

    static void SendRequest(long peer, int kind, int count)
    {
        // Layout is kind, count, then a random int that the client uses as the seed for every
        // choice; OnSpawnRequest reads them in this order.
        var z = new ZPackage(); z.Write(kind); z.Write(count); z.Write(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcSpawnRequest, z);
    }

    /// <summary>
    /// Handles the debug subcommand in args[1], with an optional count in args[2]; requests go back
    /// to the sender's own client.
    /// </summary>
    public static string DebugCommand(long sender, string[] args)
    {
        if (ZRoutedRpc.instance == null) return "Keine Verbindung.";
        string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
        if (sub == "champion") { SendRequest(sender, KindChampion, 1); return "Champion wird bei dir beschworen (3 Blitze, dann …)."; }
        // A missing or unparsable count falls back to 3 and any count is clamped to 1..10, so "50"
        // asks for 10.
        if (sub == "spawn")
        {
            // Frische Wünsche an dich – testet den Client-Spawn auch ohne laufendes Event (dein Biom zählt).
            int n = 3; if (args.Length >= 3 && !int.TryParse(args[2], out n)) n = 3; n = Mathf.Clamp(n, 1, 10);
            SendRequest(sender, KindHorde, n);
            return $"Blutmond-Horde ({n}) wird bei dir gespawnt (auch ohne laufendes Event, zum Testen).";
        }
        return "Benutzung: nf bm spawn [Anzahl] | nf bm champion";
    }

    // ---------- Client: Spawnanfrage umsetzen ----------
    public static void OnSpawnRequest(long sender, ZPackage pkg)
    {
        int kind = pkg.ReadInt(), count = pkg.ReadInt();
        var rng = new System.Random(pkg.ReadInt());               // gleicher Plan darf sich am gleichen Ort reproduzieren
        var player = Player.m_localPlayer;
        // A request is dropped silently while the player is dead, indoors or the scene is not
        // ready; a dropped champion request is then settled by the server's 20 s timeout.
        if (player == null || player.IsDead() || player.InInterior() || ZNetScene.instance == null) return;
        // With no active event a default profile stands in, which is what lets the debug spawn
        // work outside the moon.
        var prof = ActiveProfile ?? new BloodMoonProfile();

        if (kind == KindChampion) { Plugin.Instance.StartCoroutine(SummonChampion(player, prof, rng)); return; }

        // Biomes missing from the table, such as Ocean, yield no horde.
        if (!prof.Spawns.TryGetValue(player.GetCurrentBiome(), out var table)) return;
        Vector3 me = player.transform.position;
        // Deckel: nicht mehr Horden-Gegner im Umkreis des Spielers als erlaubt.
        int here = Character.GetAllCharacters().Count(c =>
            c != null && !c.IsDead() && IsHordeMob(c) && Vector3.Distance(c.transform.position, me) < 90f);
        // With a configured max of 8 and 6 horde mobs within 90 m, a request for 3 spawns only 2;
        // a result of zero or less skips the loop.
        int plan = Mathf.Min(count, Plugin.BloodMoonMaxMobsPerPlayer.Value - here);
        for (int i = 0; i < plan; i++)
        {
            // A missing prefab or a failed spawn point skips that slot without retry, so fewer
            // mobs than planned can appear.
            var prefab = PickPrefab(table, rng); if (prefab == null) continue;
            if (!FindSpawnPoint(me, rng, 28f, 45f, null, out var pos)) continue;
            // 1 plus the configured extra stars, plus one more with 30% chance; Spawn clamps the
            // result to the configured maximum.
            int level = 1 + Plugin.BloodMoonExtraStars.Value + (rng.NextDouble() < 0.3 ? 1 : 0);
            Spawn(prefab, pos, rng, level, Plugin.BloodMoonHordeSize.Value, Plugin.BloodMoonMinModifiers.Value, Plugin.BloodMoonMaxModifiers.Value);
        }
    }

    /// <summary>
    /// Takes the first champion name of the biome whose prefab exists and looks for a point 18–28 m
    /// out, within ±60° of where the camera faces. It then plays three strike effects and spawns
    /// the champion. Arrival is reported even when no prefab or point is found, so the server stops
    /// waiting.
    /// </summary>
    static System.Collections.IEnumerator SummonChampion(Player player, BloodMoonProfile profile, System.Random rng)
    {
        GameObject prefab = null;
        if (profile.Champions.TryGetValue(player.GetCurrentBiome(), out var names))
            prefab = names.Select(n => ZNetScene.instance.GetPrefab(n)).FirstOrDefault(p => p != null);

        // Ort: in Blickrichtung des Spielers.
        Vector3 facing = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.forward : player.transform.forward;
        // Only the horizontal direction counts; a camera looking straight down leaves a zero
        // vector, which FindSpawnPoint turns into base angle 0.
        facing.y = 0f;
        Vector3 pos = Vector3.zero;
        if (prefab == null || !FindSpawnPoint(player.transform.position, rng, 18f, 28f, facing.normalized, out pos))
        {
            NotifyChampionArrived();
            yield break;
        }

        // Each strike is offset up to ±1.5 m on x and z; pauses of 1.1, 1.1 and 0.6 s put the
        // spawn about 2.8 s after the first strike.
        for (int i = 0; i < 3; i++)
        {
            var jitter = new Vector3(((float)rng.NextDouble() - 0.5f) * 3f, 0f, ((float)rng.NextDouble() - 0.5f) * 3f);
            NaturalForces.Hazards.StrikeResolver.BroadcastStrikeFx(pos + jitter);
            yield return new WaitForSeconds(i < 2 ? 1.1f : 0.6f);
        }

        // Capped here and clamped again in Spawn; min and max modifiers are equal, so EmpowerLater
        // aims for exactly that many, limited to at least 1 and at most the pool size.
        int level = Mathf.Min(1 + Plugin.ChampionExtraStars.Value, Plugin.BloodMoonMaxLevel.Value);
        int mods = Plugin.ChampionModifiers.Value;
        Spawn(prefab, pos, rng, level, Plugin.ChampionSize.Value, mods, mods);
        NotifyChampionArrived();
        Plugin.Log.LogInfo($"Blutmond-Champion: {prefab.name}, Stufe {level}.");
    }

    /// <summary>
    /// Sent without a target peer, matching the server-side OnChampionArrived.
    /// </summary>
    static void NotifyChampionArrived()
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcChampionArrived, new ZPackage());
    }

    /// <summary>
    /// Marks the champion for this event done, which stops ServerSchedule from sending or waiting
    /// further.
    /// </summary>
    public static void OnChampionArrived(long sender, ZPackage pkg) { NaturalForces.Core.EventDirector.SetChampionArrived(); }

    // ---------- Helfer ----------
    static GameObject PickPrefab(List<KeyValuePair<string, float>> table, System.Random rng)
    {
        // Entries whose prefab is missing are dropped before weighting, so unknown names only
        // shift the odds among the rest.
        var valid = table.Where(e => ZNetScene.instance.GetPrefab(e.Key) != null).ToList();
        if (valid.Count == 0) return null;
        // With Meadows weights 4, 3, 1 and 1.5 (sum 9.5), a roll of 7.5 drops to 3.5, then 0.5,
        // then -0.5 and picks Greydwarf_Elite.
        double roll = rng.NextDouble() * valid.Sum(e => e.Value);
        foreach (var e in valid) { roll -= e.Value; if (roll <= 0) return ZNetScene.instance.GetPrefab(e.Key); }
        // Reached only if rounding never brings the roll to zero; the last valid entry is taken.
        return ZNetScene.instance.GetPrefab(valid[valid.Count - 1].Key);
    }

    /// <summary>
    /// Tries up to 10 random points between min and max from me, either on a full circle or in a
    /// ±60° cone around facing. Each point is raycast 400 m down from 200 m above onto terrain,
    /// static or default layers. A hit counts if it lies no lower than 0.3 m below water level and
    /// not inside a player base area (3 m radius check); it is returned lifted 0.3 m.
    /// </summary>
    static bool FindSpawnPoint(Vector3 me, System.Random rng, float min, float max, Vector3? facing, out Vector3 pos)
    {
        int mask = LayerMask.GetMask("terrain", "static_solid", "Default");
        // Atan2(x, z) measures the angle from +z toward +x, matching the Sin/Cos offsets used for
        // the ray start.
        float baseAng = facing.HasValue && facing.Value.sqrMagnitude > 0.01f ? Mathf.Atan2(facing.Value.x, facing.Value.z) : 0f;
        for (int i = 0; i < 10; i++)
        {
            float ang = facing.HasValue ? baseAng + ((float)rng.NextDouble() * 2f - 1f) * 60f * Mathf.Deg2Rad
                                        : (float)(rng.NextDouble() * Mathf.PI * 2);
            float dist = Mathf.Lerp(min, max, (float)rng.NextDouble());
            if (Physics.Raycast(me + new Vector3(Mathf.Sin(ang) * dist, 0, Mathf.Cos(ang) * dist) + Vector3.up * 200f,
                    Vector3.down, out var hit, 400f, mask, QueryTriggerInteraction.Ignore)
                && (ZoneSystem.instance == null || hit.point.y >= ZoneSystem.instance.m_waterLevel - 0.3f)
                && EffectArea.IsPointInsideArea(hit.point, EffectArea.Type.PlayerBase /* nicht in Spielerbasen */, 3f) == null)
            { pos = hit.point + Vector3.up * 0.3f; return true; }
        }
        pos = Vector3.zero; return false;
    }

    /// <summary>
    /// An object without a Character, ZNetView or ZDO is left as instantiated, with no tags, level
    /// or hunting.
    /// </summary>
    static void Spawn(GameObject prefab, Vector3 pos, System.Random rng, int level, float size, int minMods, int maxMods)
    {
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0, (float)(rng.NextDouble() * 360.0), 0));
        var ch = go.GetComponent<Character>();
        var nv = go.GetComponent<ZNetView>();
        if (ch == null || nv == null || nv.GetZDO() == null) return;
        var zdo = nv.GetZDO();
        // ZdoStar true with base level -1 keeps the owner scan from granting a bonus, and
        // ZdoSpawned keeps its restore branch away from these mobs.
        zdo.Set(ZdoSpawned, true); zdo.Set(ZdoStar, true); zdo.Set(ZdoBaseLevel, -1);
        level = Mathf.Clamp(level, 1, Plugin.BloodMoonMaxLevel.Value);
        StarLevelCompat.MarkSpawnManaged(ch);
        StarLevelCompat.SetLevel(ch, level);
        var ai = go.GetComponent<BaseAI>(); if (ai != null) ai.SetHuntPlayer(true);
        // The seed is drawn from the request's generator, so the modifier choice also follows from
        // the request seed.
        Plugin.Instance.StartCoroutine(EmpowerLater(ch, rng.Next(), size, minMods, maxMods));
    }

    static System.Collections.IEnumerator EmpowerLater(Character ch, int seed, float size, int minMods, int maxMods)
    {
        yield return new WaitForSeconds(1.5f);           // Awake + SLS-Zuweisung abwarten, dann übersteuern
        // The creature may have died or been destroyed during the wait.
        if (ch == null || ch.IsDead()) yield break;
        // Größe über SLS; ohne SLS wird das Modell direkt skaliert.
        if (size > 1.01f && !StarLevelCompat.SetSize(ch, size)) ch.transform.localScale *= size;

        // Zufällige Modifikatoren aus dem konfigurierten Pool – nur mit SLS.
        var pool = ParseModifierPool();
        // Without StarLevelSystem or with an empty pool, only the size step applies.
        if (!StarLevelCompat.Available || pool.Count == 0) yield break;
        var rng = new System.Random(seed);
        // A pool of 3 with min 2 and max 5 wants 2 or 3; a min below 1 becomes 1, so a non-empty
        // pool always wants at least one.
        minMods = Mathf.Clamp(minMods, 1, pool.Count); maxMods = Mathf.Clamp(maxMods, minMods, pool.Count);
        int want = rng.Next(minMods, maxMods + 1), got = 0;
        // Shuffles the pool; rejected modifiers are not counted, so fewer than wanted can be
        // applied when the pool runs out.
        foreach (var m in pool.OrderBy(_ => rng.Next()))
        {
            if (got >= want) break;
            if (StarLevelCompat.AddModifier(ch, m.name, m.type)) got++;
        }
        Plugin.Log.LogDebug($"Blutmond-Gegner {ch.name}: Stufe {ch.GetLevel()}, {got} Spezialsterne, Größe {size:0.0}");
    }

    /// <summary>
    /// Splits the config on commas into name:kind entries; kind "minor" or "boss" maps to that
    /// type, anything else or none to Major, and blank names are skipped. For example "x, y:boss"
    /// gives (x, Major) and (y, Boss).
    /// </summary>
    static List<(string name, int type)> ParseModifierPool()
    {
        var list = new List<(string, int)>();
        foreach (var raw in (Plugin.BloodMoonModifiers.Value ?? "").Split(','))
        {
            var parts = raw.Trim().Split(':');
            if (parts.Length == 0 || parts[0].Length == 0) continue;
            int t = StarLevelCompat.Major;
            if (parts.Length > 1) { string d = parts[1].Trim().ToLowerInvariant(); t = d == "minor" ? StarLevelCompat.Minor : d == "boss" ? StarLevelCompat.Boss : StarLevelCompat.Major; }
            list.Add((parts[0].Trim(), t));
        }
        return list;
    }

    /// <summary>
    /// Only the ZdoSpawned flag counts, so the cap includes horde mobs spawned for any player
    /// within 90 m.
    /// </summary>
    static bool IsHordeMob(Character c) => c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(ZdoSpawned);

    /// <summary>
    /// Bonus candidates are living, untamed, non-boss creatures with AI, outside the Players,
    /// AnimalsVeg, Dverger, PlayerSpawned and TrainingDummy factions.
    /// </summary>
    static bool EligibleForStar(Character c)
    {
        if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss()) return false;
        if (c.GetComponent<BaseAI>() == null) return false;            // ohne KI keine Stufe
        var f = c.m_faction;
        return f != Character.Faction.Players && f != Character.Faction.AnimalsVeg
            && f != Character.Faction.Dverger && f != Character.Faction.PlayerSpawned && f != Character.Faction.TrainingDummy;
    }

    // ---------- Owner: Abzug, Sterne vergeben und zurücknehmen ----------
    static readonly Dictionary<Character, float> _firstSeen = new Dictionary<Character, float>();
    /// <summary>
    /// Accumulates frame time so OwnerScan does its work every 2 s; _firstSeen holds when each
    /// candidate was first seen during the bonus phase.
    /// </summary>
    static float _scanTimer;

    static void OwnerScan()
    {
        if (ZNet.instance == null || Character.GetAllCharacters() == null) return;
        _scanTimer += Time.deltaTime;
        if (_scanTimer < 2f) return;
        _scanTimer = 0f;

        var ev = NaturalForces.Core.EventDirector.Current;
        var prof = ActiveProfile;
        bool bonusNow = prof != null && prof.StarBonusActive(ev.Phase);
        // spawned mobs leave with the moon (and during the recovery phase)
        bool cleanup = prof == null || ev.Phase == NaturalForces.Core.EventPhase.Recovery;

        foreach (var c in Character.GetAllCharacters().ToList())
        {
            // Only the ZDO owner destroys or changes levels, so each creature is handled by its
            // owner alone.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
            var zdo = c.m_nview.GetZDO();
            if (cleanup && zdo.GetBool(ZdoSpawned))
            {
                // Nur wegräumen, wenn kein Spieler im Umkreis von 30 m ist.
                if (Player.GetClosestPlayer(c.transform.position, 30f) == null) ZNetScene.instance.Destroy(c.gameObject);
                // Mobs near a player are kept and retried on the next scan.
                continue;
            }
            if (bonusNow)
            {
                // Erst markieren, wenn der Gegner seit mindestens 4 s bekannt ist.
                if (!zdo.GetBool(ZdoStar) && EligibleForStar(c))
                {
                    // A first sighting only records the time; the bonus comes on a later scan,
                    // roughly 4–6 s after first sight at the 2 s cadence.
                    if (!_firstSeen.TryGetValue(c, out float since)) _firstSeen[c] = Time.time;
                    else if (Time.time - since >= 4f)
                    {
                        int baseLevel = c.GetLevel();
                        // Base 2 with 1 extra star and max 5 gives 3; at base 5 the level stays,
                        // but the flag and base are still stored, so the creature is not checked
                        // again.
                        int newLevel = Mathf.Min(baseLevel + Plugin.BloodMoonExtraStars.Value, Plugin.BloodMoonMaxLevel.Value);
                        zdo.Set(ZdoStar, true); zdo.Set(ZdoBaseLevel, baseLevel);
                        if (newLevel > baseLevel) StarLevelCompat.SetLevel(c, newLevel);
                    }
                }
            }
            else if (zdo.GetBool(ZdoStar) && !zdo.GetBool(ZdoSpawned))     // Mondende: Stufe wieder abgeben (Horde behält ihre)
            {
                // Missing values read as -1.
                int baseLevel = zdo.GetInt(ZdoBaseLevel, -1);
                // Nur zurücksetzen, wenn die Stufe noch die vom Blutmond erhöhte ist.
                int raisedLevel = Mathf.Min(baseLevel + Plugin.BloodMoonExtraStars.Value, Plugin.BloodMoonMaxLevel.Value);
                if (baseLevel >= 1 && c.GetLevel() == raisedLevel && raisedLevel != baseLevel) StarLevelCompat.SetLevel(c, baseLevel);
                // Clearing the flag lets the creature be raised again on a later blood moon.
                zdo.Set(ZdoStar, false); zdo.Set(ZdoBaseLevel, 0);
            }
        }
        // Outside the bonus phase every entry is dropped; during it, destroyed characters are
        // purged only once the map holds more than 500 entries.
        if (_firstSeen.Count > 500 || !bonusNow)
            foreach (var k in _firstSeen.Keys.Where(k => k == null || !bonusNow).ToList()) _firstSeen.Remove(k);
    }

    /// <summary>
    /// Runs on each client for its own player every frame while beds are blocked, detaching the
    /// player from the bed and showing a centre message.
    /// </summary>
    static void KickOutOfBed()
    {
        var p = Player.m_localPlayer;
        if (p == null || !BedsBlocked || !p.InBed()) return;
        p.AttachStop();
        p.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
    }
}

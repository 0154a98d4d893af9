using System;
using System.Collections.Generic;
using NaturalForces.Atmosphere;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Client side of the storm hazards. Each client resolves the requests that
    /// LightningDirector sends for its own player, using the seed that comes with them.
    /// It picks the impact point, sends the effect position to everyone, and applies the
    /// damage near the local player. Gusts fell a tree downwind.
    ///
    /// A targeted strike only hits the PLAYER when several things are true:
    ///  - the player had enough near-miss warnings (Hazards/NearMissesBeforeHit);
    ///  - the player was outdoors long enough (Hazards/ExposureBeforeHit);
    ///  - the ELMSFEUER effect was visible long enough.
    /// Before that, targeted strikes land just outside the damage radius. Cover protects
    /// the player.
    /// </summary>
    public static class StrikeResolver
    {
        public const string RpcStrikeFx = "NF_StrikeFx";

        /// <summary>
        /// Set as m_statusEffectHash on structure hits, to mark that damage as coming from
        /// lightning.
        /// </summary>
        public static readonly int DamageMarker = "NF_LightningDamage".GetStableHashCode();

        /// <summary>
        /// Shared buffer; colliders beyond 128 in one overlap are left out.
        /// </summary>
        private static readonly Collider[] _overlap = new Collider[128];

        private static int _surfaceMask;

        private static int SurfaceMask
        {
            get
            {
                // Resolved on first use and then cached; 0 means not resolved yet.
                if (_surfaceMask == 0)
                {
                    _surfaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "piece_nonsolid", "terrain", "vehicle");
                }
                return _surfaceMask;
            }
        }

        private static float _exposedSeconds;    // continuous time outdoors during the peak
        private static float _shelteredSeconds;  // continuous time under cover/inside
        private static int _nearMisses;          // ELMSFEUER warnings that did not lead to a hit
        private static float _elmoSeconds;       // time already spent with ELMSFEUER visible

        /// <summary>
        /// The ELMSFEUER effect requires both conditions; a hit also needs ElmoSecondsBeforeHit of
        /// visible ELMSFEUER.
        /// </summary>
        private static bool WarningsComplete =>
            _nearMisses >= Plugin.NearMissesBeforeHit.Value && _exposedSeconds >= Plugin.ExposureBeforeHit.Value;

        /// <summary>Plays a strike effect at a position for all clients.</summary>
        public static void BroadcastStrikeFx(Vector3 pos)
        {
            Broadcast(LightningDirector.KindStrike, pos);
        }

        /// <summary>Client side: resolves an event sent by LightningDirector for the local player.</summary>
        public static void OnHazardRequest(long sender, ZPackage pkg)
        {
            int kind = pkg.ReadInt();
            bool targeted = pkg.ReadBool();
            float a = pkg.ReadSingle();
            float b = pkg.ReadSingle();
            int seed = pkg.ReadInt();

            Player player = Player.m_localPlayer;
            // Requests arriving while dead, inside or in the intro are dropped with no strike at
            // all.
            if (player == null || player.IsDead() || player.InInterior() || player.InIntro()) return;

            var rng = new System.Random(seed);
            if (kind == LightningDirector.KindGust)
                ResolveGust(player, rng, a, b);
            else
                ResolveStrike(player, rng, targeted, a, b);
        }

        /// <summary>Plays back an effect sent by Broadcast.</summary>
        public static void OnStrikeFx(long sender, ZPackage pkg)
        {
            int kind = pkg.ReadInt();
            Vector3 pos = pkg.ReadVector3();
            if (kind == LightningDirector.KindGust)
                LightningFx.PlayGust(pos);
            else
                LightningFx.PlayStrike(pos);
        }

        /// <summary>Client side: exposure tracking and ELMSFEUER effect (once per frame).</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            EventState state = EventDirector.Current;
            // Counters only build up during Peak and Fading; at any other time they are reset.
            bool stormActive = player != null && state.IsActive && state.Definition?.Lightning != null
                && (state.Phase == EventPhase.Peak || state.Phase == EventPhase.Fading);

            if (!stormActive)
            {
                _exposedSeconds = 0f;
                _nearMisses = 0;
                _elmoSeconds = 0f;
                ElmoFx.SetLocal(false);
                return;
            }

            float dt = Time.deltaTime;
            bool sheltered = player.InShelter() || player.InInterior(); // covered or inside
            if (sheltered)
            {
                _shelteredSeconds += dt;
                // Cover drains exposure twice as fast as it builds: 10 s under cover removes 20 s.
                _exposedSeconds = Mathf.Max(0f, _exposedSeconds - dt * 2f);

                // After a while under cover, the warnings start over.
                if (_shelteredSeconds > 5f)
                    _nearMisses = 0;
            }
            else
            {
                _shelteredSeconds = 0f;
                _exposedSeconds += dt;
            }

            // only time in the open lets the Elmsfeuer warnings run (no cheating by lingering indoors)
            bool elmo = !sheltered && WarningsComplete;
            // ELMSFEUER time starts over as soon as the player steps under cover.
            _elmoSeconds = elmo ? _elmoSeconds + dt : 0f;
            ElmoFx.SetLocal(elmo);
        }

        /// <summary>Status line for the console.</summary>
        public static string FormatStatus()
        {
            string status = string.Format("Blitzgefahr: {0:0} s ungeschützt, {1}/{2} Warnungen",
                _exposedSeconds, _nearMisses, Plugin.NearMissesBeforeHit.Value);
            if (_elmoSeconds > 0f)
            {
                status += string.Format(", ELMSFEUER seit {0:0.0} s (Treffer ab {1:0} s)",
                    _elmoSeconds, Plugin.ElmoSecondsBeforeHit.Value);
            }
            return status;
        }

        /// <summary>Offset from the player for a targeted strike: a near miss until the warnings are through.</summary>
        private static Vector3 TargetedOffset(Player player, System.Random rng)
        {
            // under cover the strike may land right next to the player; the cover protects from damage
            if (player.InShelter())
                return RandomHorizontal(rng) * (float)(rng.NextDouble() * 1.5);

            if (!WarningsComplete || _elmoSeconds < Plugin.ElmoSecondsBeforeHit.Value)
            {
                // Near misses count only until warnings are complete; after that, misses continue
                // uncounted until the ELMSFEUER time is reached.
                if (!WarningsComplete)
                    _nearMisses++;
                // land just outside the damage radius
                float inner = Plugin.LightningRadius.Value + 1.5f;
                return RandomHorizontal(rng) * Mathf.Lerp(inner, inner + 4f, (float)rng.NextDouble());
            }

            // a hit: the next one needs a few warnings again
            _nearMisses = Mathf.Max(0, Plugin.NearMissesBeforeHit.Value - 2);
            _elmoSeconds = 0f;
            return RandomHorizontal(rng) * (float)(rng.NextDouble() * 1.5);
        }

        private static void ResolveStrike(Player player, System.Random rng, bool targeted, float front, float spread)
        {
            Vector3 playerPos = player.transform.position;
            Vector3 aim;
            float searchSpread;
            if (targeted)
            {
                // front < 0: direct hit without warnings
                aim = front < 0f
                    ? playerPos + RandomHorizontal(rng) * (float)rng.NextDouble()
                    : playerPos + TargetedOffset(player, rng);
                // Zero spread means a single raycast straight at the aim point.
                searchSpread = 0f;
            }
            else
            {
                Vector3 from = AtmosphereController.StormFrom;
                // Horizontal vector at right angles to StormFrom. Along the storm axis the offset
                // varies by ±0.6 × spread around front.
                Vector3 side = new Vector3(from.z, 0f, -from.x);
                float along = front + ((float)rng.NextDouble() - 0.5f) * spread * 1.2f;
                float across = ((float)rng.NextDouble() * 2f - 1f) * spread;
                aim = playerPos + from * along + side * across;
                searchSpread = 8f;
            }

            if (!FindHighestSurface(aim, searchSpread, rng, out Vector3 impact))
            {
                // When no surface is hit, terrain height is used, but never below the water level.
                if (WorldGenerator.instance == null) return;
                float height = WorldGenerator.instance.GetHeight(aim.x, aim.z);
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                impact = new Vector3(aim.x, Mathf.Max(height, water), aim.z);
            }

            // The effect goes to everyone, even when no damage is applied.
            Broadcast(LightningDirector.KindStrike, impact);
            // Damage only for impacts within 200 m of this client's player, applied by this
            // client.
            if (Vector3.Distance(impact, playerPos) < 200f)
                ApplyStrikeDamage(impact);
        }

        /// <summary>Lightning prefers high points: samples a few spots and takes the highest surface.</summary>
        private static bool FindHighestSurface(Vector3 center, float spread, System.Random rng, out Vector3 best)
        {
            best = Vector3.zero;
            bool found = false;
            int samples = spread > 0f ? 4 : 1;
            for (int i = 0; i < samples; i++)
            {
                Vector3 p = center + (i == 0 ? Vector3.zero : RandomHorizontal(rng) * (float)(rng.NextDouble() * spread));
                // The ray starts 300 m above the sample and reaches 300 m below it.
                if (Physics.Raycast(new Vector3(p.x, p.y + 300f, p.z), Vector3.down, out RaycastHit hit, 600f,
                        SurfaceMask, QueryTriggerInteraction.Ignore))
                {
                    if (!found || hit.point.y > best.y)
                        best = hit.point;
                    found = true;
                }
            }
            // Impacts never sit below the water surface.
            if (found && ZoneSystem.instance != null)
                best.y = Mathf.Max(best.y, ZoneSystem.instance.m_waterLevel);
            return found;
        }

        private static void ApplyStrikeDamage(Vector3 pos)
        {
            float radius = Plugin.LightningRadius.Value;
            int count = Physics.OverlapSphereNonAlloc(pos, radius, _overlap, -1, QueryTriggerInteraction.Ignore);
            var characters = new HashSet<Character>();
            var pieces = new HashSet<WearNTear>();
            var trees = new HashSet<TreeBase>();
            for (int i = 0; i < count; i++)
            {
                Collider col = _overlap[i];
                if (col == null) continue;
                // Each collider counts once: a character beats a piece, and a piece beats a tree.
                // The sets remove objects that have several colliders.
                Character character = col.GetComponentInParent<Character>();
                if (character != null)
                {
                    characters.Add(character);
                    continue;
                }
                WearNTear piece = col.GetComponentInParent<WearNTear>();
                if (piece != null)
                {
                    pieces.Add(piece);
                    continue;
                }
                TreeBase tree = col.GetComponentInParent<TreeBase>();
                if (tree != null)
                    trees.Add(tree);
            }

            foreach (Character character in characters)
            {
                if (character.IsDead()) continue;
                Player p = character as Player;
                // Cover is checked for every player in range, not only the local one.
                if (p != null && (p.InShelter() || p.InInterior())) continue; // cover protects
                float falloff = Falloff(character.transform.position, pos, radius);
                if (falloff <= 0f) continue;
                HitData hit = new HitData();
                hit.m_damage.m_lightning = Plugin.LightningCharacterDamage.Value * falloff;
                hit.m_point = character.transform.position + Vector3.up;
                hit.m_dir = (character.transform.position - pos).normalized;
                hit.m_pushForce = 60f * falloff;
                character.Damage(hit);
            }

            foreach (WearNTear piece in pieces)
            {
                // Pieces get 1 m of extra radius and at least 30 % of the damage.
                float falloff = Falloff(piece.transform.position, pos, radius + 1f);
                if (falloff <= 0f) continue;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = Plugin.LightningStructureDamage.Value * Mathf.Max(0.3f, falloff);
                hit.m_toolTier = 100;
                hit.m_point = pos;
                hit.m_dir = Vector3.down;
                hit.m_statusEffectHash = DamageMarker;
                piece.Damage(hit);
            }

            foreach (TreeBase tree in trees)
            {
                if (UnityEngine.Random.value > Plugin.LightningTreeFellChance.Value) continue;
                // The fall direction is seeded by the instance id, so a given tree always falls
                // the same way on this client.
                FellTree(tree, RandomHorizontal(new System.Random(tree.GetInstanceID())));
            }
        }

        private static float Falloff(Vector3 target, Vector3 center, float radius)
        {
            float dist = Vector3.Distance(target, center);
            // 1.0 at the centre, 0.3 + 0.7 × (1 - d/r) inside the radius, 0 outside. With r = 4
            // and d = 2 that gives 0.65.
            return Mathf.Clamp01(1f - dist / radius) * 0.7f + (dist < radius ? 0.3f : 0f);
        }

        private static void ResolveGust(Player player, System.Random rng, float minR, float maxR)
        {
            Vector3 origin = player.transform.position;
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
            // A near-zero wind vector falls back to forward so the fall direction can be
            // normalized.
            if (wind.sqrMagnitude < 0.01f) wind = Vector3.forward;

            // Up to four random spots; if none has a tree within 12 m, the gust does nothing, not
            // even a sound.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float dist = Mathf.Lerp(minR, maxR, (float)rng.NextDouble());
                int count = Physics.OverlapSphereNonAlloc(origin + RandomHorizontal(rng) * dist, 12f, _overlap, -1,
                    QueryTriggerInteraction.Ignore);
                TreeBase tree = null;
                for (int i = 0; i < count && tree == null; i++)
                    tree = _overlap[i] != null ? _overlap[i].GetComponentInParent<TreeBase>() : null;
                if (tree == null) continue;

                Broadcast(LightningDirector.KindGust, tree.transform.position + Vector3.up * 4f);
                FellTree(tree, new Vector3(wind.x, 0f, wind.z).normalized);
                return;
            }
        }

        private static void FellTree(TreeBase tree, Vector3 dir)
        {
            if (tree == null || tree.m_nview == null || !tree.m_nview.IsValid()) return;
            HitData hit = new HitData();
            // Chop damage of five times the health plus 1000, meant to fell the tree in one hit.
            hit.m_damage.m_chop = tree.m_health * 5f + 1000f;
            hit.m_toolTier = 100;
            hit.m_point = tree.transform.position + Vector3.up * 1.5f;
            hit.m_dir = dir;
            tree.Damage(hit);
        }

        private static Vector3 RandomHorizontal(System.Random rng)
        {
            float angle = (float)(rng.NextDouble() * Math.PI * 2d);
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        private static void Broadcast(int kind, Vector3 pos)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(pos);
            // Target 0 routes the effect to every peer, this client included.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcStrikeFx, pkg);
        }
    }
}

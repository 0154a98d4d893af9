/*
 * St. Elmo's fire is turned on or off for the local player, broadcast as a routed RPC that carries
 * the player's ZDOID and a flag, and built or removed again by each receiving client in OnElmo.
 * Effects are tracked per ZDOID, so a repeated "on" replaces the old effect instead of stacking a
 * second one. Each effect is a root object under the player holding three spark emitters that
 * follow the hands and head, a flickering blue point light, and an optional looping spatial sound.
 * Headless processes read the message but build nothing.
 */
using System.Collections.Generic;
using NaturalForces.Audio;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// St. Elmo's fire: small plasma sparks dancing around the hands and head,
    /// with a flickering blue glow. Synchronized via RPC; every client builds
    /// the effect and its sound itself.
    /// </summary>
    public static class ElmoFx
    {
        /// <summary>
        /// Must match the literal under which NetSync.Tick registers OnElmo; if one changes without
        /// the other, the broadcast goes unhandled.
        /// </summary>
        public const string RpcElmo = "NF_Elmo";

        /// <summary>
        /// Maps each player's ZDOID to the effect root built on this machine. Because the root is
        /// parented to the player, it can be destroyed along with the player, and OnElmo's null
        /// check covers such stale entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject> _active = new Dictionary<ZDOID, GameObject>();
        /// <summary>
        /// The last state sent and the ZDOID it was sent for; a new ZDOID after respawn forces a
        /// resend even when the flag is unchanged.
        /// </summary>
        private static bool _localOn;
        private static ZDOID _localId;

        /// <summary>Called locally to switch the local player's effect on or off.</summary>
        public static void SetLocal(bool on)
        {
            Player player = Player.m_localPlayer;
            // Sends only on a real change or for a new (respawned) player, so calling this every
            // frame produces no repeated RPCs.
            if (player == null || ZRoutedRpc.instance == null || (on == _localOn && player.GetZDOID() == _localId)) return;
            _localOn = on;
            _localId = player.GetZDOID();

            ZPackage pkg = new ZPackage();
            pkg.Write(player.GetZDOID());
            pkg.Write(on);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcElmo, pkg);
        }

        /// <summary>
        /// Both fields are read before the headless return, so the package is consumed the same way
        /// everywhere. The old effect is removed first, which makes "on" idempotent and "off" a
        /// plain removal.
        /// </summary>
        public static void OnElmo(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            bool on = pkg.ReadBool();
            if (FxUtil.Headless) return;

            if (_active.TryGetValue(id, out GameObject old))
            {
                if (old != null) UnityEngine.Object.Destroy(old);
                _active.Remove(id);
            }
            if (!on) return;

            // If the player is not among the loaded players here, nothing is built and nothing is
            // retried until the next message for that id.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetZDOID() == id)
                {
                    _active[id] = Create(p);
                    break;
                }
            }
        }

        private static GameObject Create(Player player)
        {
            GameObject root = new GameObject("NF_ElmsFire");
            root.transform.SetParent(player.transform, false);

            VisEquipment vis = player.GetComponent<VisEquipment>();
            // Falls back to the player's root transform when VisEquipment or a bone is missing.
            // The rates 0.35, 0.25 and 0.3 become 21, 15 and 18 sparks per second in AddSparks.
            AddSparks(root, vis != null && vis.m_rightHand != null ? vis.m_rightHand : player.transform, 0.35f);
            AddSparks(root, vis != null && vis.m_leftHand != null ? vis.m_leftHand : player.transform, 0.25f);
            AddSparks(root, player.m_head != null ? player.m_head : player.transform, 0.3f);

            // a soft blue glow that flickers with the sparks
            GameObject glow = new GameObject("glow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = Vector3.up * 1.6f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.65f, 1f);
            light.range = 4f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            // ElmoFlicker does nothing until its Light field is set, so it is assigned right after
            // the component is added.
            root.AddComponent<ElmoFlicker>().Light = light;

            // The sound is optional: if the bank yields no clip, the effect is silent but still
            // visible.
            AudioClip clip = SoundBank.Random("elmo");
            if (clip != null)
            {
                AudioSource src = root.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.spatialBlend = 1f;
                src.minDistance = 2f;
                src.maxDistance = 25f;
                src.rolloffMode = AudioRolloffMode.Linear;
                // The SFX setting is read once, at creation, so a later change does not affect a
                // loop that is already playing.
                src.volume = 0.9f * Plugin.SfxVolume.Value;
                if (AudioMan.instance != null) src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
                src.Play();
            }
            return root;
        }

        private static void AddSparks(GameObject root, Transform anchor, float rate)
        {
            Material mat = FxUtil.SoftDot();
            // Without the shared material no emitter is built, but the glow and the sound are
            // still created.
            if (mat == null) return;

            GameObject go = new GameObject("sparks");
            go.transform.SetParent(root.transform, false);
            // The sparks object is a child of the root yet is moved onto the hand or head bone
            // every frame; with world simulation space, the emitted sparks trail behind instead of
            // moving with the bone.
            go.AddComponent<FollowTransform>().Target = anchor;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so that all modules are set before emission
            // starts with the Play call at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.6f, 0.8f, 1f, 1f), new Color(0.85f, 0.95f, 1f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.World; // sparks stay put, hands move away
            main.maxParticles = 80;
            main.gravityModifier = -0.05f;

            var emission = ps.emission;
            emission.rateOverTime = 60f * rate;
            // One burst of 3 to 8 sparks at time 0, with a cycle count of 0 so it repeats
            // indefinitely. The interval is drawn once per emitter at creation, between 0.3 and
            // 0.7 seconds.
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, 3, 8, 0, Random.Range(0.3f, 0.7f))
            });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }

        /// <summary>
        /// Copies the position in LateUpdate, after animation has posed the bones this frame, so
        /// the emitter sits on the current bone position.
        /// </summary>
        internal class FollowTransform : MonoBehaviour
        {
            public Transform Target;
            void LateUpdate()
            {
                if (Target != null) transform.position = Target.position;
            }
        }

        internal class ElmoFlicker : MonoBehaviour
        {
            public Light Light;
            /// <summary>
            /// The intensity is 0.8 plus Perlin noise times 1.4, roughly 0.8 to 2.2. Sampling at
            /// twelve times the game time gives a fast, irregular flicker.
            /// </summary>
            void Update()
            {
                if (Light != null)
                    Light.intensity = 0.8f + Mathf.PerlinNoise(Time.time * 12f, 0.3f) * 1.4f;
            }
        }
    }
}

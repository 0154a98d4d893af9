/*
 * Each frame, the target hail intensity is taken from the active event's HailProfile and zeroed
 * when there is no camera or the player is indoors. The applied intensity is then eased toward
 * that target, scaled by the HailAmount setting. Once the intensity becomes non-zero, a persistent
 * root is built with a world-colliding particle system and two non-spatial sound loops. From then
 * on, every frame the emitter is placed above the camera, the open-sky and roof loops are
 * crossfaded by shelter, and blunt damage is dealt once per second to an exposed local player. The
 * root is kept after the hail ends, so these updates keep running at zero emission and volume.
 */
using NaturalForces.Audio;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Hail: billiard-ball ice rain around the player (particles with Unity
    /// world collision so it lands on the terrain and bounces on surfaces),
    /// rolling loops for the two soundsets — open skies and a wooden roof —
    /// and light blunt damage to players out in the open.
    /// Sheltered players hear only the roof.
    /// </summary>
    public static class HailController
    {
        /// <summary>
        /// Created once by Ensure and kept across scene loads. Its existence keeps Tick running
        /// after the intensity has decayed to zero.
        /// </summary>
        private static GameObject _root;
        private static ParticleSystem _ps;
        private static AudioSource _open, _roof;
        private static float _intensity;      // current applied 0..1
        private static float _shelterBlend;   // 0 open .. 1 roof
        /// <summary>
        /// Counts continuous exposed time. It is reset whenever the damage conditions fail, so a
        /// player must stand exposed for a full second before each hit.
        /// </summary>
        private static float _damageTimer;

        public static float Intensity => _intensity;

        public static void Tick()
        {
            if (FxUtil.Headless) return;

            EventState state = EventDirector.Current;
            HailProfile profile = state.IsActive ? state.Definition?.Hail : null;
            // IntensityFor returns 0 outside the profile's phase and window, and a missing profile
            // also gives 0.
            float target = profile != null
                ? profile.IntensityFor(state.Phase, state.PhaseProgress(EventDirector.Now, EventDirector.DayLengthSec))
                : 0f;

            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            bool indoors = player != null && player.InInterior();
            if (cam == null || indoors) target = 0f;

            // A step of deltaTime/3 means a full change from 0 to 1 takes three seconds, both when
            // hail starts and when it stops.
            _intensity = Mathf.MoveTowards(_intensity, target * Plugin.HailAmount.Value, Time.deltaTime / 3f);
            // Returns early only while nothing has been built yet; once built, the updates also
            // run at zero intensity.
            if (_intensity <= 0f && _root == null) return;

            // Ensure must come first, because the three updates use the particle system and audio
            // sources it creates.
            Ensure();
            UpdateParticles(cam);
            UpdateSound(player);
            UpdateDamage(player);
        }

        private static void Ensure()
        {
            if (_root != null) return;

            _root = new GameObject("NF_Hail");
            Object.DontDestroyOnLoad(_root);

            // If the material is missing, the particle system stays null and UpdateParticles does
            // nothing, but the sound and the damage still work.
            Material mat = FxUtil.SoftDot();
            if (mat != null)
            {
                _ps = _root.AddComponent<ParticleSystem>();
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _ps.main;
                main.loop = true;
                // The emitter sits 22 m above the camera and pushes stones down at 22 m/s plus
                // gravity. Stones reach camera height in under a second, so the 2.2 s lifetime
                // leaves room to land and bounce.
                main.startLifetime = 2.2f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.075f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.85f, 0.9f, 0.95f, 0.9f), new Color(1f, 1f, 1f, 1f));
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 4000;
                main.gravityModifier = 1.2f;

                var emission = _ps.emission;
                // Starts at zero; UpdateParticles sets the real rate every frame.
                emission.rateOverTime = 0;
                var shape = _ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(45f, 1f, 45f);

                var vel = _ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(0f);
                vel.y = new ParticleSystem.MinMaxCurve(-22f);
                vel.z = new ParticleSystem.MinMaxCurve(0f);

                var col = _ps.collision;
                col.enabled = true;
                col.type = ParticleSystemCollisionType.World;
                col.mode = ParticleSystemCollisionMode.Collision3D;
                col.quality = ParticleSystemCollisionQuality.Medium;
                // Stones collide only with these named layers; anything on other layers is passed
                // through.
                col.collidesWith = UnityEngine.LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
                col.bounce = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
                col.dampen = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
                col.lifetimeLoss = 0.45f; // dies shortly after impact = instant "sizzle"

                ParticleSystemRenderer r = _root.GetComponent<ParticleSystemRenderer>();
                r.material = mat;
                r.renderMode = ParticleSystemRenderMode.Stretch; // streaks → motion reads as rain
                r.velocityScale = 0.012f;
                r.lengthScale = 1f;
                _ps.Play();
            }

            // Either loop may get a null clip here; SetLoop tries again later.
            _open = AddLoop("hail_open");
            _roof = AddLoop("hail_roof");
        }

        private static AudioSource AddLoop(string bank)
        {
            AudioSource src = _root.AddComponent<AudioSource>();
            src.clip = SoundBank.Random(bank);
            src.loop = true;
            src.spatialBlend = 0f; // the impacts are all around the player
            src.volume = 0f;
            if (AudioMan.instance != null) src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            return src;
        }

        private static void UpdateParticles(Camera cam)
        {
            if (_ps == null) return;
            // Without a camera, the emitter stays where it was last placed.
            if (cam != null) _root.transform.position = cam.transform.position + Vector3.up * 22f;
            var emission = _ps.emission;
            // For example, at intensity 0.5 this emits 1100 stones per second, and with a 2.2 s
            // lifetime about 2420 are alive at once. At full intensity the steady count would be
            // 4840, so the 4000 particle cap limits it.
            emission.rateOverTime = 2200f * _intensity;

            // Wind tilts the fall by nine times its horizontal force components; the downward
            // speed stays fixed.
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero;
            var vel = _ps.velocityOverLifetime;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * 9f);
            vel.y = new ParticleSystem.MinMaxCurve(-22f);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * 9f);
        }

        private static void UpdateSound(Player player)
        {
            bool roofOverhead = player != null && player.InShelter();
            // Blends at 2 per second, so moving under or out from a roof crossfades the loops over
            // half a second.
            _shelterBlend = Mathf.MoveTowards(_shelterBlend, roofOverhead ? 1f : 0f, Time.deltaTime * 2f);

            float volume = _intensity * Plugin.SfxVolume.Value;
            SetLoop(_open, volume * (1f - _shelterBlend) * 0.9f);
            SetLoop(_roof, volume * _shelterBlend);
        }

        private static void SetLoop(AudioSource src, float volume)
        {
            if (src == null) return;
            // Tries again to fetch a clip each frame while the source has none.
            if (src.clip == null) src.clip = SoundBank.Random(src == _open ? "hail_open" : "hail_roof");
            src.volume = volume;
            // Below 0.001 the loop is stopped rather than left playing silently, and it restarts
            // when the volume rises again.
            if (volume > 0.001f && !src.isPlaying && src.clip != null) src.Play();
            else if (volume <= 0.001f && src.isPlaying) src.Stop();
        }

        private static void UpdateDamage(Player player)
        {
            // Light hail below 0.3 intensity never hurts, and the timer restarts from zero once it
            // passes that level.
            if (player == null || player.IsDead() || _intensity < 0.3f)
            {
                _damageTimer = 0f;
                return;
            }
            if (player.InShelter() || player.InInterior())
            {
                _damageTimer = 0f;
                return;
            }

            _damageTimer += Time.deltaTime;
            if (_damageTimer < 1f) return;
            _damageTimer = 0f;

            // Dealt once per full second, so the value is the damage per second. For example, a
            // setting of 2 at intensity 0.5 gives 1 blunt damage each second.
            float perSecond = Plugin.HailDamagePerSecond.Value * _intensity;
            if (perSecond <= 0f) return;

            HitData hit = new HitData();
            hit.m_damage.m_blunt = perSecond;
            hit.m_point = player.GetHeadPoint();
            hit.m_dir = Vector3.down;
            player.Damage(hit);
        }
    }

    /// <summary>
    /// Describes a hail window inside one event phase, with smooth ramps at both ends.
    /// </summary>
    public class HailProfile
    {
        public EventPhase Phase = EventPhase.Peak;
        public float From = 0.35f, To = 0.65f, Ramp = 0.06f;

        public float IntensityFor(EventPhase phase, float progress)
        {
            // Example with the defaults at Peak: progress 0.38 gives rise 0.5 and fall 1, so the
            // minimum is 0.5 and SmoothStep returns 0.5; progress 0.5 gives 1. Outside 0.35 to
            // 0.65, or in any other phase, the result is 0.
            if (phase != Phase || progress < From || progress > To) return 0f;
            float rise = Mathf.InverseLerp(From, From + Ramp, progress);
            float fall = Mathf.InverseLerp(To, To - Ramp, progress);
            return Mathf.SmoothStep(0f, 1f, Mathf.Min(rise, fall));
        }
    }
}

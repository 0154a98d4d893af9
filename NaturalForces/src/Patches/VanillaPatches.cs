/*
 * Harmony patches that bend Valheim's own systems toward the mod's event state. Beds refuse sleep
 * while the blood moon blocks them. The environment choice and EnvMan's fog, light, cloud and wind
 * values are pulled toward the active atmosphere profile by its weight. Vanilla music is scaled by
 * the layered music gain, and new raids are vetoed on the server while an event is active. The
 * patches read static state from AtmosphereController, BloodMoonController, LayeredMusicManager
 * and EventDirector and write the results back into the game.
 */
using HarmonyLib;
using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using NaturalForces.BloodMoon;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Patches
{
	// Schlafen ist während des Blutmonds für niemanden möglich.
	[HarmonyPatch(typeof(Bed), "CheckEnemies")]
	internal static class Bed_CheckEnemies_Patch
	{
		/// <summary>
		/// Returning false skips the original CheckEnemies, and the false result makes the caller
		/// treat enemies as near, so sleep is refused with the vanilla "enemies nearby" message.
		/// </summary>
		private static bool Prefix(Player human, ref bool __result)
		{
			// Outside a blocked blood moon the vanilla enemy check runs unchanged.
			if (!BloodMoonController.BedsBlocked)
			{
				return true;
			}
			human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
			__result = false;
			return false;
		}
	}

	// Während eines Events die gewünschte Umgebung erzwingen, sofern weder Debug-Umgebung, Intro noch
	// Innenraum aktiv sind und keine andere Umgebung als die eines Zufallsevents gewählt wurde.
	[HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
	internal static class EnvMan_GetEnvironmentOverride_Patch
	{
		/// <summary>
		/// The desired environment replaces only an empty result or the random event's own
		/// environment; any other override is kept.
		/// </summary>
		private static void Postfix(EnvMan __instance, ref string __result)
		{
			string desired = AtmosphereController.DesiredEnv;
			if (string.IsNullOrEmpty(desired)) return;
			if (!string.IsNullOrEmpty(__instance.m_debugEnv)) return;
			Player p = Player.m_localPlayer;
			if (p != null && (p.InIntro() || p.InInterior())) return;
			// Without a RandEventSystem instance eventEnv is null, and an empty result is still
			// replaced by the IsNullOrEmpty test.
			string eventEnv = RandEventSystem.instance != null ? RandEventSystem.instance.GetEnvOverride() : null;
			if (string.IsNullOrEmpty(__result) || __result == eventEnv) __result = desired;
		}
	}

	/// <summary>
	/// Runs after vanilla SetEnv has written the environment's values and blends each toward the
	/// profile by weight w. Fog density, for example: base 0.01, profile 0.05, w 0.5 gives 0.03,
	/// while a lower profile density is held at base by Mathf.Max. HarmonyBefore lets the named fog
	/// patch run after this one.
	/// </summary>
	[HarmonyPatch(typeof(EnvMan), "SetEnv")]
	[HarmonyBefore("ru.ivest.farlands.fog")]
	[HarmonyPriority(Priority.High)]
	internal static class EnvMan_SetEnv_Patch
	{
		private static void Postfix(EnvMan __instance)
		{
			float w = AtmosphereController.Weight;
			AtmosphereProfile prof = AtmosphereController.Profile;
			// Work only happens with a profile, a camera, and either a noticeable weight or a
			// noticeable lightning flash.
			if (prof == null || ((w <= 0.0001f && AtmosphereController.Flash <= 0.001f) || Utils.GetMainCamera() == null)) return;
			if (!AtmosphereController.AppliesToLocalPlayer()) return;

			RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, prof.FogColor, w);
			float baseFog = RenderSettings.fogDensity;
			RenderSettings.fogDensity = Mathf.Lerp(baseFog, Mathf.Max(baseFog, prof.FogDensity), w);
			__instance.m_sunFogColor = Color.Lerp(__instance.m_sunFogColor, prof.FogColor, w);

			// The ambient color is tinted per channel, then multiplied by the brightness; Color
			// times float also scales alpha.
			Color ambient = RenderSettings.ambientLight;
			Color adjusted = new Color(
				ambient.r * prof.AmbientTint.r,
				ambient.g * prof.AmbientTint.g,
				ambient.b * prof.AmbientTint.b,
				ambient.a) * prof.AmbientBrightness;
			RenderSettings.ambientLight = Color.Lerp(ambient, adjusted, w);
			// An optional absolute target pulls ambient further, at w times AmbientTargetStrength.
			if (prof.AmbientTarget.HasValue)
				RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, prof.AmbientTarget.Value, w * prof.AmbientTargetStrength);

			SkyboxTint.Apply(prof, w);

			Light sun = __instance.m_dirLight;
			if (sun != null)
			{
				Color c = sun.color;
				sun.color = Color.Lerp(c, new Color(c.r * prof.SunTint.r, c.g * prof.SunTint.g, c.b * prof.SunTint.b, c.a), w);
				// The factor is 1 at w 0 and SunBrightness at w 1, multiplied onto whatever
				// intensity vanilla set.
				sun.intensity *= Mathf.Lerp(1f, prof.SunBrightness, w);
			}
			if (prof.UseBloodMoonBrightness)
			{
				// With the setting at 0.6 and w 1, ambient light and sun intensity drop to 60
				// percent.
				float brightness = Mathf.Lerp(1f, Plugin.BloodMoonBrightness.Value, w);
				RenderSettings.ambientLight *= brightness;
				if (sun != null) sun.intensity *= brightness;
			}
			if (__instance.m_clouds != null)
			{
				Material m = __instance.m_clouds.material;
				// Cloud opacity, like fog density, can only be raised by the profile.
				float baseOpacity = m.GetFloat(EnvMan.s_opacity);
				m.SetFloat(EnvMan.s_opacity, Mathf.Lerp(baseOpacity, Mathf.Max(baseOpacity, prof.CloudCover), w));
			}

			// Blitz-Aufleuchten über die Beleuchtung legen.
			float flash = AtmosphereController.Flash;
			if (flash > 0.001f)
			{
				// Fixed bluish white; adding it to ambient can push channels above 1, and fog is
				// pulled up to 60 percent toward it at full flash.
				Color light = new Color(0.55f, 0.6f, 0.75f);
				RenderSettings.ambientLight += light * flash * 0.8f;
				RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, light, flash * 0.6f);
				__instance.m_sunFogColor = Color.Lerp(__instance.m_sunFogColor, light, flash * 0.6f);
			}

			// Shader-Globals für lokale Licht-Shader aktualisieren.
			Shader.SetGlobalColor(EnvMan.s_sunFogColor, __instance.m_sunFogColor);
			// The sun color is pushed premultiplied by its intensity.
			if (sun != null)
				Shader.SetGlobalColor(EnvMan.s_sunColor, sun.color * sun.intensity);
			Shader.SetGlobalColor(EnvMan.s_ambientColor, RenderSettings.ambientLight);
		}
	}

	[HarmonyPatch(typeof(EnvMan), "SetTargetWind")]
	internal static class EnvMan_SetTargetWind_Patch
	{
		/// <summary>
		/// Prefix changes the arguments before vanilla stores them; debug wind is left alone.
		/// </summary>
		private static void Prefix(EnvMan __instance, ref Vector3 dir, ref float intensity)
		{
			float w = AtmosphereController.Weight;
			AtmosphereProfile prof = AtmosphereController.Profile;
			if (prof == null || w <= 0.0001f || __instance.m_debugWind)
				return;

			// Intensity is only raised toward prof.Wind.
			intensity = Mathf.Lerp(intensity, Mathf.Max(intensity, prof.Wind), w);

			// Auf einem Schiff mit aktiver Windsteuerung bleibt die Windrichtung unangetastet.
			Ship ship = Ship.GetLocalShip();
			if (ship != null && ship.IsWindControllActive())
				return;

			// Windrichtung erst ab der Hälfte der Übernahme-Schwelle zum Sturm hin drehen.
			float take = Mathf.InverseLerp(prof.WindDirectionTakeover * 0.5f, prof.WindDirectionTakeover, w);
			// With WindDirectionTakeover 0.6, take is 0 up to w 0.3, 0.5 at w 0.45 and 1 from w
			// 0.6. The wind then turns toward the opposite of StormFrom, blowing away from where
			// the storm comes.
			if (take > 0f)
				dir = Vector3.Slerp(dir, -AtmosphereController.StormFrom, take).normalized;
		}
	}

	// Vanilla-Musik: die von Valheim gesetzte Lautstärke merken und mit dem Faktor des Musik-Managers
	// dämpfen. Die zuletzt selbst geschriebene Lautstärke wird erkannt, damit sich die Dämpfung nicht aufsummiert.
	[HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
	internal static class MusicManPatch
	{
		/// <summary>
		/// The last volume MusicMan set itself, before the gain was applied.
		/// </summary>
		private static float _vanillaVolume;
		/// <summary>
		/// -1 is never a real volume, so the first call always records the vanilla value.
		/// </summary>
		private static float _lastWritten = -1f;

		private static void Postfix(MusicMan __instance)
		{
			AudioSource source = __instance.m_musicSource;
			if (source == null) return;
			// A volume different from the last one written means vanilla changed it. Vanilla 0.8
			// with gain 0.5 writes 0.4, and on the next frame 0.4 matches, so the base stays 0.8
			// instead of shrinking to 0.2.
			if (!Mathf.Approximately(source.volume, _lastWritten))
				_vanillaVolume = source.volume;
			float volume = _vanillaVolume * LayeredMusicManager.VanillaGain;
			source.volume = volume;
			_lastWritten = volume;
		}
	}

	// Während eines Naturgewalt-Events keine überlagernden Raids.
	[HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
	internal static class RandEventSystem_SetRandomEvent_Patch
	{
		/// <summary>
		/// Only the server vetoes; returning false skips SetRandomEvent so the raid never starts,
		/// and clients or disabled config let it through.
		/// </summary>
		private static bool Prefix(RandomEvent ev)
		{
			if (ev == null || !Plugin.BlockRaidsDuringEvent.Value) return true;
			if (ZNet.instance == null || !ZNet.instance.IsServer()) return true;
			if (!EventDirector.Current.IsActive) return true;
			Plugin.Log.LogInfo("Raid '" + ev.m_name + "' unterdrückt – es läuft gerade '" + EventDirector.Current.EventId + "'.");
			return false;
		}
	}
}

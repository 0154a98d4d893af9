using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using NaturalForces.Atmosphere;
using UnityEngine;

namespace NaturalForces.Compat;

/// <summary>
/// FarLands rescales the fog through Visibility.Of(), which would undo the atmosphere fog while
/// events are active. We patch that method and blend its result toward the unthinned value with
/// the atmosphere weight. If the method is not found, the patch is skipped with a warning –
/// nothing else is affected.
/// </summary>
internal static class FarLandsCompat
{
	public const string Guid = "ru.ivest.farlands";

	/// <summary>
	/// Does nothing unless FarLands is loaded. The type and the Of(float, float, string) overload
	/// are found by name in its assembly.
	/// </summary>
	public static void Apply(Harmony harmony)
	{
		if (!Chainloader.PluginInfos.TryGetValue(Guid, out var pluginInfo))
		{
			return;
		}
		try
		{
			Type type = pluginInfo.Instance.GetType().Assembly.GetType("ValheimMods.Shared.Visibility");
			MethodInfo methodInfo = ((type != null) ? AccessTools.Method(type, "Of", new Type[3]
			{
				typeof(float),
				typeof(float),
				typeof(string)
			}) : null);
			if (methodInfo == null)
			{
				Plugin.Log.LogWarning("FarLands gefunden, aber Visibility.Of fehlt (andere Version?) – Event-Nebel wird von FarLands ausgedünnt.");
				return;
			}
			harmony.Patch(methodInfo, null, new HarmonyMethod(typeof(FarLandsCompat), "OfPostfix"));
			Plugin.Log.LogInfo("FarLands-Anbindung aktiv: Event-Nebel wird nicht ausgedünnt.");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("FarLands-Anbindung fehlgeschlagen: " + ex.Message);
		}
	}

	/// <summary>
	/// Acts only while an atmosphere profile is weighted in and applies to the local player. The
	/// result moves toward 3.912 / fog, capped at 40000: fog 0.01 gives 391.2, and fog at or below
	/// 1e-5 gives 40000. A weight of 1 replaces the result; 0.5 meets halfway.
	/// </summary>
	private static void OfPostfix(float fog, ref float __result)
	{
		float weight = AtmosphereController.Weight;
		if (!(weight <= 0f) && !(AtmosphereController.Profile == null) && AtmosphereController.AppliesToLocalPlayer())
		{
			float value = ((fog > 1E-05f) ? Mathf.Min(40000f, 3.912f / fog) : 40000f);
			__result = Mathf.Lerp(__result, value, weight);
		}
	}
}

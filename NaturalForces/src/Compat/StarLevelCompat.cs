/*
 * Binds to the StarLevelSystem static API by reflection once, on first use, and wraps each call so
 * that failures are logged rather than thrown. Init caches the method handles, and Available
 * reports whether the level method was found. SetLevel falls back to the game's own level setting.
 * Spawn marking, size and modifiers do nothing or return false when their method is missing.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace NaturalForces.Compat;

/// <summary>
/// Leveln überlässt Natural Forces, wenn StarLevelSystem installiert ist – dann gewinnen wir
/// echte Attribute, Modifikator-Sterne und die integrierte Skalierung gratis. Nutzt StarLevelSystems
/// statisches API per Reflection, damit kein hartes Abhängigkeits-Paket nötig ist.
/// </summary>
public static class StarLevelCompat
{
    /// <summary>
    /// Set before the lookup, so a missing assembly or a failed lookup is never retried.
    /// </summary>
    private static bool _init;
    private static MethodInfo _setLevel;
    private static MethodInfo _setSpawnManaged;
    private static MethodInfo _addModifier;
    private static MethodInfo _setBaseAttr;
    private static MethodInfo _applyUpdates;

    public static bool Available { get { Init(); return _setLevel != null; } }

    private static void Init()
    {
        if (_init) return;
        _init = true;
        try
        {
            // Resolved by assembly-qualified name; null when that assembly is not loaded, which
            // leaves every handle null.
            var t = Type.GetType("StarLevelSystem.modules.APIReciever, StarLevelSystem");
            if (t == null) return;
            const BindingFlags f = BindingFlags.Public | BindingFlags.Static;
            _setLevel = t.GetMethod("UpdateCreatureLevel", f);
            _setSpawnManaged = t.GetMethod("SetCreatureSpawnManaged", f);
            _addModifier = t.GetMethod("AddModifierToCreature", f);
            _setBaseAttr = t.GetMethod("UpdateCreatureBaseAttributes", f);
            _applyUpdates = t.GetMethod("ApplyUpdatesToCreature", f);
            Plugin.Log.LogInfo("StarLevelSystem gefunden – Stufen/Modifikatoren über dessen API (Modifikatoren: " + (_addModifier != null ? "ja" : "nein") + ").");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("StarLevelSystem-Anbindung fehlgeschlagen: " + e.Message);
            _addModifier = _setSpawnManaged = _setLevel = null; 
        }
    }

    public static void SetLevel(Character ch, int level)
    {
        if (ch == null || level < 1) return;
        Init();
        // A true result means handled; false, a missing method or an exception falls through to
        // the game's SetLevel.
        try { if (_setLevel != null && (bool)_setLevel.Invoke(null, new object[] { ch, level })) return; }
        catch (Exception e) { Plugin.Log.LogDebug("SLS SetLevel: " + e.Message); }
        ch.SetLevel(level);    // Fallback: Vanilla
    }

    /// <summary>Meldet den Gegner bei StarLevelSystem als von uns gespawnt.</summary>
    public static void MarkSpawnManaged(Character ch)
    {
        Init();
        if (_setSpawnManaged == null || ch == null) return;
        try { _setSpawnManaged.Invoke(null, new object[] { ch, true }); }
        catch (Exception e) { Plugin.Log.LogDebug("SLS SpawnManaged: " + e.Message); }
    }

    /// <summary>Attribut-Index 4 = Größe.</summary>
    public const int AttrSize = 4;
    /// <summary>
    /// Applies updates only when the attribute setter returned true; a false result makes
    /// EmpowerLater scale the transform instead.
    /// </summary>
    public static bool SetSize(Character ch, float size)
    {
        Init();
        if (_setBaseAttr == null || ch == null) return false;
        try
        {
            var ok = (bool)_setBaseAttr.Invoke(null, new object[] { ch, AttrSize, size });
            if (ok && _applyUpdates != null) _applyUpdates.Invoke(null, new object[] { ch });
            return ok;
        }
        catch (Exception e) { Plugin.Log.LogDebug("SLS SetSize: " + (e.InnerException?.Message ?? e.Message)); return false; }
    }

    /// <summary>StarLevelSystems Modifikator-Arten: 0 Major, 1 Minor, 2 Boss.</summary>
    public const int Major = 0, Minor = 1, Boss = 2;

    public static bool AddModifier(Character ch, string name, int type)
    {
        Init();
        // A missing method, empty name, false result or exception all count as not added, and
        // EmpowerLater counts only successes.
        if (_addModifier == null || ch == null || string.IsNullOrEmpty(name)) return false;
        try { return (bool)_addModifier.Invoke(null, new object[] { ch, name, type, true }); }
        catch (Exception e) { Plugin.Log.LogWarning($"SLS-Modifikator '{name}' konnte nicht vergeben werden: {e.InnerException?.Message ?? e.Message}"); return false; }
    }
}

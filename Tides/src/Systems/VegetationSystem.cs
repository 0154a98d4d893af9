/*
 * Keeps instanced water lilies and "vass" plants in line with the water by editing the private
 * instance matrices of their InstanceRenderers through reflection. Renderers arrive through
 * TryRegister, and those still empty wait in pending sets that Update polls each frame until they
 * have instances. Registration stores the original matrices, and offsets are always applied to
 * that stored placement. Lilies are re-placed on every Update from the latest tide. "vass"
 * instances are sunk once, at registration, by their depth below the base ocean level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Tides.Commands;
using Tides.Core;
using UnityEngine;

namespace Tides.Systems;

internal static class VegetationSystem
{
    /// <summary>
    /// Each lily gets a top offset drawn once between MinLilyMaxOffset and MaxLilyMaxOffset. Its
    /// lowest offset keeps it LilyMinGroundHeight above its ground.
    /// </summary>
    private const float MinLilyMaxOffset = 0.4f;
    private const float MaxLilyMaxOffset = 2f;
    private const float LilyMinGroundHeight = 0.2f;
    /// <summary>
    /// Depth below OceanBaseY at which "vass" starts to sink, depth of the full sink, and that full
    /// sink in metres (negative is down).
    /// </summary>
    private const float CattailStartDepth = 0.45f;
    private const float CattailMaxDepth = 1.4f;
    private const float CattailMaxOffset = -1.1f;

    /// <summary>
    /// Reflection handles on InstanceRenderer's private fields, filled once by Initialize. The
    /// matrix array is a reference, so writing its elements changes the renderer's own data.
    /// </summary>
    private static FieldInfo _instancesField;
    private static FieldInfo _instanceCountField;
    private static FieldInfo _dirtyBoundsField;
    private static bool _initialized;

    /// <summary>
    /// Registered batches, at most one per renderer. The pending sets hold renderers that had zero
    /// instances when first seen.
    /// </summary>
    private static readonly List<WaterLiliesBatch> _waterLilies = new List<WaterLiliesBatch>();
    private static readonly List<CattailsBatch> _cattails = new List<CattailsBatch>();
    private static readonly HashSet<InstanceRenderer> _pendingLilies = new HashSet<InstanceRenderer>();
    private static readonly HashSet<InstanceRenderer> _pendingCattails = new HashSet<InstanceRenderer>();

    internal static void Initialize()
    {
        if (_initialized)
            return;

        _instancesField = typeof(InstanceRenderer).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);
        _instanceCountField = typeof(InstanceRenderer).GetField("m_instanceCount", BindingFlags.Instance | BindingFlags.NonPublic);
        _dirtyBoundsField = typeof(InstanceRenderer).GetField("m_dirtyBounds", BindingFlags.Instance | BindingFlags.NonPublic);
        _initialized = true;
    }

    internal static void Update(float tideOffset)
    {
        Initialize();

        // ToArray iterates a copy, so entries can be removed inside the loop. A renderer stays
        // pending until its count is positive, and lilies go back through TryRegister, which
        // routes them by material name.
        foreach (InstanceRenderer renderer in _pendingLilies.ToArray())
        {
            int count = (int)_instanceCountField.GetValue(renderer);
            if (count <= 0) continue;

            TryRegister(renderer);
            _pendingLilies.Remove(renderer);
        }

        foreach (InstanceRenderer renderer in _pendingCattails.ToArray())
        {
            int count = (int)_instanceCountField.GetValue(renderer);
            if (count <= 0) continue;

            RegisterCattails(renderer);
            _pendingCattails.Remove(renderer);
        }

        // Only lilies follow the tide per frame. Destroyed renderers compare equal to null and are
        // skipped, but they stay in the list.
        foreach (WaterLiliesBatch batch in _waterLilies)
        {
            if (batch.Renderer == null)
                continue;

            ApplyWaterLilyOffset(batch);
        }
    }

    /// <summary>
    /// Called from the OnEnable patch. Renderers with no material, or with any other material name,
    /// are ignored.
    /// </summary>
    internal static void TryRegister(InstanceRenderer renderer)
    {
        Initialize();
        
        if (renderer == null)
            return;

        if (renderer.m_material == null)
            return;

        if (renderer.m_material.name == "clutter_waterlilies")
        {
            RegisterWaterLilies(renderer);
        }
        else if (renderer.m_material.name == "vass")
        {
            RegisterCattails(renderer);
        }
    }

    internal static void RegisterWaterLilies(InstanceRenderer renderer)
    {
        // A renderer that already has a batch is ignored, so repeated OnEnable calls create no
        // duplicates.
        foreach (WaterLiliesBatch existing in _waterLilies)
        {
            if (existing.Renderer == renderer)
                return;
        }

        Matrix4x4[] instances = (Matrix4x4[])_instancesField.GetValue(renderer);
        int count = (int)_instanceCountField.GetValue(renderer);
        // An empty renderer is parked instead of registered. An empty batch would do nothing, and
        // the duplicate check above would then block it from ever being registered again.
        if (count == 0)
        {
            if (Diagnostics.DebugVegetationEnabled)
            {
                Jotunn.Logger.LogInfo("Waterlily renderer created but has no instances yet");
            }

            if (!_pendingLilies.Contains(renderer))
            {
                _pendingLilies.Add(renderer);
            }

            return;
        }

        if (Diagnostics.DebugVegetationEnabled)
        {
            Jotunn.Logger.LogWarning($"Registering water lilies. Count={count}");
        }

        WaterLilyInstance[] WaterLilies = new WaterLilyInstance[count];
        for (int i = 0; i < count; i++)
        {
            // Column 3 of the matrix holds the instance's position.
            Vector3 position = instances[i].GetColumn(3);
            float groundHeight = ZoneSystem.instance.GetGroundHeight(position);
            // Example: ground at 29.5 with OceanBaseY 30 gives MinOffset −0.3, so at low tide the
            // lily stops 0.2 m above the ground. MinOffset uses the base level at registration
            // time. MaxOffset is random from 0.4 to 2, so lilies stop rising at different heights.
            WaterLilies[i] = new WaterLilyInstance
            {
                OriginalMatrix = instances[i],
                MinOffset = (groundHeight + LilyMinGroundHeight) - TideSystem.OceanBaseY,
                MaxOffset = UnityEngine.Random.Range(MinLilyMaxOffset, MaxLilyMaxOffset)
            };
        }

        var batch = new WaterLiliesBatch
        {
            Renderer = renderer,
            WaterLilies = WaterLilies
        };

        _waterLilies.Add(batch);
        ApplyWaterLilyOffset(batch); // initial apply
    }

    internal static void RegisterCattails(InstanceRenderer renderer)
    {
        foreach (CattailsBatch existing in _cattails)
        {
            if (existing.Renderer == renderer)
                return;
        }

        Matrix4x4[] instances = (Matrix4x4[])_instancesField.GetValue(renderer);
        int count = (int)_instanceCountField.GetValue(renderer);
        if (count == 0)
        {
            if (Diagnostics.DebugVegetationEnabled)
            {
                Jotunn.Logger.LogInfo("Cattail renderer created but has no instances yet");
            }

            if (!_pendingCattails.Contains(renderer))
            {
                _pendingCattails.Add(renderer);
            }

            return;
        }

        if (Diagnostics.DebugVegetationEnabled)
        {
            Jotunn.Logger.LogWarning($"Registering cattails. Count={count}");
        }

        // Only the first count entries are copied. That length fixes how many instances the batch
        // ever touches.
        Matrix4x4[] originals = new Matrix4x4[count];
        Array.Copy(instances, originals, count);

        var batch = new CattailsBatch
        {
            Renderer = renderer,
            OriginalMatrices = originals
        };

        _cattails.Add(batch);
        // The offset is applied only here, because Update never revisits cattail batches. Later
        // changes of OceanBaseY or the tide do not move them.
        ApplyCattailOffset(batch);
    }

    private static void ApplyWaterLilyOffset(WaterLiliesBatch batch)
    {
        Matrix4x4[] instances = (Matrix4x4[])_instancesField.GetValue(batch.Renderer);
        for (int i = 0; i < batch.WaterLilies.Length; i++)
        {
            WaterLilyInstance WaterLily = batch.WaterLilies[i];
            // The matrix is rebuilt from the stored original on each call, so offsets never stack.
            Matrix4x4 matrix = WaterLily.OriginalMatrix;
            // Example: a tide of −1.0 with MinOffset −0.3 gives −0.3, and a tide of 1.5 with
            // MaxOffset 0.8 gives 0.8.
            float newOffset = Mathf.Clamp(TideSystem._lastTideOffset, WaterLily.MinOffset, WaterLily.MaxOffset);
            
            // Apply clamped offset while preserving rotation. The lily was placed at the vanilla sea
            // level, so it is first lifted to the base level the water sits at.
            matrix[1, 3] += newOffset + TideSystem._lastBaseWaterY - ZoneSystem.instance.m_waterLevel;
            instances[i] = matrix;
        }
    }

    private static void ApplyCattailOffset(CattailsBatch batch)
    {
        Matrix4x4[] instances = (Matrix4x4[])_instancesField.GetValue(batch.Renderer);
        if (Diagnostics.DebugVegetationEnabled)
        {
            Jotunn.Logger.LogInfo("Cattail - about to apply offset");
        }
        for (int i = 0; i < batch.OriginalMatrices.Length; i++)
        {
            Matrix4x4 matrix = batch.OriginalMatrices[i];
            Vector3 position = matrix.GetColumn(3);
            float groundHeight = ZoneSystem.instance.GetGroundHeight(position);
            // Water depth above the ground at the base level. Dry ground gives a negative depth
            // and no sink.
            float originalY = TideSystem.OceanBaseY - groundHeight;
            float heightOffset = CalculateCattailOffset(originalY);
            if (Diagnostics.DebugVegetationEnabled)
            {
                Jotunn.Logger.LogInfo($"Cattail originally at {originalY} from base, moved by {heightOffset}");
            }
            matrix[1, 3] += heightOffset;
            instances[i] = matrix;
        }
    }

    /// <summary>
    /// Example: depth 0.925 gives t = (0.925 − 0.45)/0.95 = 0.5 and an offset of −0.55 m.
    /// InverseLerp clamps, so any depth of 1.4 or more gives −1.1 m.
    /// </summary>
    private static float CalculateCattailOffset(float depth)
    {
        if (depth <= CattailStartDepth)
            return 0f;

        float t = Mathf.InverseLerp(
            CattailStartDepth,
            CattailMaxDepth,
            depth
        );

        return Mathf.Lerp(0f, CattailMaxOffset, t);
    }

    /// <summary>
    /// Adds 2 m to the current height of every active instance in renderers whose material name
    /// equals the argument. Initialize must already have run, because this reads the cached field
    /// handles without calling it.
    /// </summary>
    internal static void TestMoveVegetation(string vegetation)
    {
        foreach (var renderer in InstanceRenderer.Instances)
        {
            if (renderer is InstanceRenderer ir && ir.m_material != null)
            {
                if (Diagnostics.DebugVegetationEnabled)
                {
                    Jotunn.Logger.LogInfo("Renderer found: " + ir.m_material.name);
                }

                if (ir.m_material.name != vegetation) continue;

                Matrix4x4[] instances = (Matrix4x4[])_instancesField.GetValue(ir);
                int activeCount = (int)_instanceCountField.GetValue(ir);
                if (Diagnostics.DebugVegetationEnabled)
                {
                    Jotunn.Logger.LogInfo($"{vegetation}: {activeCount}");
                }
                // Only the first m_instanceCount entries are live. Each element is changed in
                // place through the array reference.
                for (int i = 0; i < activeCount; i++)
                {
                    float originalY = instances[i][1, 3];
                    if (Diagnostics.DebugVegetationEnabled)
                    {
                        Jotunn.Logger.LogInfo($"{vegetation} instance {i}: Y={originalY}");
                    }
                    instances[i][1, 3] += 2f;
                }

                if (Diagnostics.DebugVegetationEnabled)
                {
                    Jotunn.Logger.LogInfo("Moved " + vegetation + " +2");
                }
            }
        }
    }

    /// <summary>
    /// Stored placement of one lily and the range its tide offset is clamped to.
    /// </summary>
    private class WaterLilyInstance
    {
        public Matrix4x4 OriginalMatrix;
        public float MinOffset;
        public float MaxOffset;
    }

    private class WaterLiliesBatch
    {
        public InstanceRenderer Renderer;
        public WaterLilyInstance[] WaterLilies;
    }

    private class CattailsBatch
    {
        public InstanceRenderer Renderer;
        public Matrix4x4[] OriginalMatrices;
    }
}

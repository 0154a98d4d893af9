// Stand-in for the game's water: WaterVolume (a body of water: its area, and the surface renderer
// whose height is the level a character wades in) and InstanceRenderer (many copies of one mesh,
// each placed by a matrix, as the game draws clutter such as water lilies and cattails). Nothing
// is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: InternalsVisibleTo("PortalPreload")]

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public BoxCollider m_collider;

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);

    // The surface height of the water over a point, or null where no volume covers it.
    public static float? GetWaterLevel(Vector3 point)
    {
        foreach (var water in Instances)
        {
            Bounds area = water.m_collider.bounds;
            if (point.x >= area.min.x && point.x <= area.max.x && point.z >= area.min.z && point.z <= area.max.z)
                return water.m_waterSurface.transform.position.y;
        }
        return null;
    }
}

// The instances are private in the game: one plugin reads them by reflection, another was built
// against the game's publicized assembly, hence internal and visible to it.
public class InstanceRenderer : MonoBehaviour
{
    public static readonly List<InstanceRenderer> Instances = new List<InstanceRenderer>();
    public static int s_layer;

    public Mesh m_mesh;
    public Material m_material;
    public bool m_useLod = true;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f, m_lodMaxDistance = 40f;
    public ShadowCastingMode m_shadowCasting = ShadowCastingMode.Off;
    internal Matrix4x4[] m_instances = new Matrix4x4[128];
    internal int m_instanceCount;
    private bool m_dirtyBounds = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Instances.Add(this);

    private void OnDisable() => Instances.Remove(this);

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        if (m_instanceCount == m_instances.Length) System.Array.Resize(ref m_instances, m_instanceCount * 2);
        m_instances[m_instanceCount++] = Matrix4x4.TRS(pos, rot, Vector3.one * scale);
        m_dirtyBounds = true;
    }
}

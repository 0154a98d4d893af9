// The world's water, as Tides finds it: the ocean plane "WaterPlane" at sea level, water
// volumes over the sea and the swamp (surface material "water"), and the clutter on them drawn by
// instance renderers: water lilies on the water, cattails standing on the swamp's ground. As the
// game's clutter system does, each renderer is enabled empty and then filled.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public static class TidesWorld
    {
        private static readonly FieldInfo s_instances = typeof(InstanceRenderer).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_count = typeof(InstanceRenderer).GetField("m_instanceCount", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Create(Transform world)
        {
            float sea = ZoneSystem.instance.m_waterLevel;
            var plane = new GameObject("WaterPlane");
            plane.transform.SetParent(world, false);
            plane.transform.position = new Vector3(0f, sea, 0f);
            Volume(world, "sea", new Vector3(-530f, sea, 0f), new Vector3(940f, 40f, 2000f));
            Volume(world, "swamp", new Vector3(90f, sea, 0f), new Vector3(100f, 4f, 100f));
            // Lilies float at sea level: on the swamp, on its pond and on the sea.
            Clutter(world, "clutter_waterlilies", new[] { new Vector3(50f, 0f, 10f), new Vector3(100f, 0f, 0f), new Vector3(-80f, 0f, 0f) }, true);
            // Cattails stand on the ground: in the shallow swamp and in the pond.
            Clutter(world, "vass", new[] { new Vector3(60f, 0f, 0f), new Vector3(95f, 0f, 5f) }, false);
        }

        private static void Volume(Transform world, string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject("WaterVolume_" + name);
            go.SetActive(false);
            go.transform.SetParent(world, false);
            go.transform.position = center;
            var water = go.AddComponent<WaterVolume>();
            water.m_collider = go.AddComponent<BoxCollider>();
            water.m_collider.size = size;
            water.m_collider.isTrigger = true;
            var surface = new GameObject("WaterSurface");
            surface.transform.SetParent(go.transform, false);
            water.m_waterSurface = surface.AddComponent<MeshRenderer>();
            water.m_waterSurface.sharedMaterial = new Material(Shader.Find("Custom/Water")) { name = "water" };
            go.SetActive(true);
        }

        private static void Clutter(Transform world, string material, Vector3[] at, bool floats)
        {
            var go = new GameObject(material);
            go.SetActive(false);
            go.transform.SetParent(world, false);
            go.AddComponent<InstanceRenderer>().m_material = new Material(Shader.Find("Custom/Vegetation")) { name = material };
            go.SetActive(true);
            foreach (var p in at)
                go.GetComponent<InstanceRenderer>().AddInstance(new Vector3(p.x, floats ? ZoneSystem.instance.m_waterLevel : ZoneSystem.instance.GetGroundHeight(p), p.z), Quaternion.identity, 1f);
        }

        // The console's view of the water: heights of the plane and the volumes, and of each plant
        // (the clutter system's grass aside).
        internal static void Register()
        {
            new Terminal.ConsoleCommand("water", "shows the height of the water and of the plants on it", args =>
            {
                var plane = GameObject.Find("WaterPlane");
                args.Context.AddString("WaterPlane y=" + (plane ? F(plane.transform.position.y) : "-"));
                foreach (var water in WaterVolume.Instances)
                    args.Context.AddString(water.name + " y=" + F(water.transform.position.y) + " surface y=" + F(water.m_waterSurface.transform.position.y));
                foreach (var r in InstanceRenderer.Instances.Where(r => !r.GetComponentInParent<ClutterSystem>()))
                {
                    var m = (Matrix4x4[])s_instances.GetValue(r);
                    args.Context.AddString(r.m_material.name + ": " + string.Join(", ", m.Take((int)s_count.GetValue(r)).Select(x => "(" + F(x.m03) + ", " + F(x.m13) + ", " + F(x.m23) + ")")));
                }
            });
        }

        private static string F(float v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
}

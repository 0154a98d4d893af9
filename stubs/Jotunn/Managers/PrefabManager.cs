// Replacement for Jotunn's PrefabManager: custom prefabs kept under an inactive container,
// registered into ZNetScene when it wakes; look-up of custom and vanilla prefabs by name.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        internal Transform PrefabContainer
        {
            get
            {
                if (!m_container)
                {
                    m_container = new GameObject("Prefabs");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var custom) && custom) return custom;
            // Vanilla prefabs: loaded objects of that name that are no scene copy.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.name == name && (go.transform.parent == null || !go.transform.parent.gameObject.activeSelf && go.transform.parent.parent == null))
                    return go;
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = Object.Instantiate(baseObject, PrefabContainer);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            // The prefab gets no ZNetView in this stub, unlike Jotunn's CreateEmptyPrefab, which
            // adds one.
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer, false);
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            // A second prefab of the same name replaces the first in this stub. Jotunn keeps the
            // first and logs a warning.
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance) Register(ZNetScene.instance, prefab);
        }

        internal static void RaiseVanillaPrefabsAvailable() => Main.InvokeSafe(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (var prefab in m_prefabs.Values) Register(scene, prefab);
            Main.InvokeSafe(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}

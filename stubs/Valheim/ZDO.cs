// Stand-in for the game's network objects in one process: ZNetView with its ZDO (the object's
// synced key/value data), owned by this machine.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private static uint s_nextId;
    public ZDOID m_uid = new ZDOID(ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 1L, ++s_nextId);
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_values[hash] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is bool b ? b : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null;
}

// Stand-in for the game's portals: Game (starts the world, links portals by tag), TeleportWorld
// (tag, link, teleporting a player to the linked portal) and its trigger volume.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => StartCoroutine(ConnectPortalsCoroutine());

    private IEnumerator ConnectPortalsCoroutine()
    {
        while (true)
        {
            if (ZDOMan.instance != null) ConnectPortals();
            yield return new WaitForSeconds(1f);
        }
    }

    // Links each portal to the other one with its tag; a changed tag breaks the link.
    public static void ConnectPortals()
    {
        var portals = ZDOMan.instance.GetPortals().Values.SelectMany(l => l).ToList();
        foreach (var p in portals)
        {
            var target = ZDOMan.instance.GetZDO(p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (target == null || target.GetString(ZDOVars.s_tag) != p.GetString(ZDOVars.s_tag))
                p.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (var p in portals)
        {
            string tag = p.GetString(ZDOVars.s_tag);
            if (tag == "" || p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) continue;
            var other = portals.FirstOrDefault(o => o != p && o.GetString(ZDOVars.s_tag) == tag && o.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None);
            if (other == null) continue;
            p.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, p.m_uid);
        }
    }
}

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public GameObject m_model;
    public GameObject m_target_found;
    [System.NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("SetTag", RPC_SetTag);
    }

    // The swirl shows while the linked portal is there.
    private void Update()
    {
        if (m_target_found && m_nview.IsValid()) m_target_found.SetActive(TargetFound());
    }

    private ZDOID Target => m_nview.IsValid() ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
    public bool HaveTarget() => Target != ZDOID.None;
    public bool TargetFound() => ZDOMan.instance.GetZDO(Target) != null;
    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";
    public void SetText(string text) => m_nview.InvokeRPC("SetTag", text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTag(long sender, string tag)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    // Sends the player out in front of the linked portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        // This stub makes no item check and never reads m_allowAllItems; the game's portal refuses
        // a player carrying items that cannot be teleported unless m_allowAllItems is set.
        var target = ZDOMan.instance.GetZDO(Target);
        if (target == null) return;
        var rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        var player = colliderIn.GetComponentInParent<Player>();
        if (player && player == Player.m_localPlayer) m_teleportWorld.Teleport(player);
    }
}

// Stand-in for the game's ZNet: this process is a listen server (server and local player in one).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool IsServer() => true;
    public bool IsDedicated() => false;
}

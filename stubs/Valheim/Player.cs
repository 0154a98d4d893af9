// Stand-in for the game's characters: Character (walking on the ground, slowed by the water it
// wades in), Humanoid and the local Player with its build pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    protected static readonly List<Character> s_characters = new List<Character>();
    public CapsuleCollider m_collider;
    public float m_runSpeed = 4f;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_collider = GetComponent<CapsuleCollider>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Walking: the character moves along m_moveDir at its run speed and stays on the ground; where
    // water covers its feet, the liquid slows it.
    protected virtual void FixedUpdate()
    {
        m_currentVel = Vector3.zero;
        if (m_moveDir == Vector3.zero) return;
        float speed = m_runSpeed;
        if (WaterVolume.GetWaterLevel(transform.position) > transform.position.y) ApplyLiquidResistance(ref speed);
        m_currentVel = m_moveDir.normalized * speed;
        Vector3 p = transform.position + m_currentVel * Time.fixedDeltaTime;
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        transform.position = p;
    }

    // Public: plugins name it (nameof), as against the game's publicized assembly. Water as deep as
    // the character is tall takes a tenth of its speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLiquidResistance(ref float speed)
    {
        float depth = WaterVolume.GetWaterLevel(transform.position).GetValueOrDefault() - transform.position.y;
        speed *= 1f - 0.1f * Mathf.Clamp01(depth / m_collider.height);
    }

    public static List<Character> GetAllCharacters() => s_characters;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public PieceTable m_buildPieces;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable();
    }

    public List<Piece> GetBuildPieces() => m_buildPieces ? m_buildPieces.m_availablePieces : null;

    // Equipping a build tool (the hammer) makes its piece table the one the player builds from.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }
}

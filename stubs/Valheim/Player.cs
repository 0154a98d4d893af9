// Stand-in for the game's characters: Character, Humanoid and the local Player with its build pieces.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    protected static readonly List<Character> s_characters = new List<Character>();

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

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

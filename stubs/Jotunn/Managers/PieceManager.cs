// Replacement for Jotunn's PieceManager: custom pieces get their requirements and join their
// piece table when ObjectDB wakes; then OnPiecesRegistered is raised.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            // A piece whose prefab name is already added is refused here without a log line, while
            // Jotunn logs a warning for it.
            if (customPiece?.PiecePrefab == null || m_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (ObjectDB.instance) Register(ObjectDB.instance, customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => m_pieces.FirstOrDefault(p => p.PiecePrefab.name == pieceName);

        // "Hammer" names the hammer's table "_HammerPieceTable", as the game calls it.
        public PieceTable GetPieceTable(string name)
        {
            if (!ObjectDB.instance) return null;
            foreach (var item in ObjectDB.instance.m_items)
            {
                var table = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table && (table.name == name || table.name == "_" + name + "PieceTable")) return table;
            }
            return null;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (var piece in m_pieces) Register(db, piece);
            Main.InvokeSafe(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        private void Register(ObjectDB db, CustomPiece piece)
        {
            if (piece.Requirements != null)
                piece.Piece.m_resources = piece.Requirements.Select(r => r.GetRequirement(db)).Where(r => r.m_resItem).ToArray();
            var table = GetPieceTable(piece.PieceTable);
            if (!table)
            {
                Logger.LogWarning("Could not find piecetable " + piece.PieceTable + " for " + piece.PiecePrefab.name);
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }
    }
}

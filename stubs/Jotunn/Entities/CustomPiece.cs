// Replacement for Jotunn's CustomPiece: a piece prefab with the table, category and recipe of its config.
using System;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            FixReference = fixReference;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            Requirements = pieceConfig.Requirements;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon) Piece.m_icon = pieceConfig.Icon;
            // A category that names no Piece.PieceCategory value is left unset here, whereas
            // Jotunn adds it as a custom category.
            if (Enum.TryParse(pieceConfig.Category ?? "", true, out Piece.PieceCategory category)) Piece.m_category = category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; set; }
        public string PieceTable { get; }
        public string Category { get; }
        internal RequirementConfig[] Requirements { get; }
    }
}

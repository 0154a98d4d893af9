// Replacement for Jotunn's PieceConfig and RequirementConfig.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// This holds only the name, description, table, category, icon and requirements. Jotunn's
    /// PieceConfig also carries settings such as the crafting station, which this stub lacks.
    /// </summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = "Hammer";
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        internal Piece.Requirement GetRequirement(ObjectDB db) => new Piece.Requirement
        {
            m_resItem = db.GetItemPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount,
            m_amountPerLevel = AmountPerLevel,
            m_recover = Recover
        };
    }
}

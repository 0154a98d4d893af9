// Stand-in for the game's damage: HitData with its damage types and resistances, building pieces
// (WearNTear, damaged through their RPC on the owner) and trees that fall into logs (TreeBase, TreeLog).
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // Each damage type is scaled by its modifier; the strongest one that applied is reported.
    public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        var m = significantModifier;
        float F(float v, DamageModifier mod)
        {
            if (v <= 0f || mod == DamageModifier.Normal) return v;
            m = mod;
            return v * (mod == DamageModifier.Resistant ? 0.5f : mod == DamageModifier.VeryResistant ? 0.25f : mod == DamageModifier.SlightlyResistant ? 0.75f
                : mod == DamageModifier.Weak ? 1.5f : mod == DamageModifier.VeryWeak ? 2f : mod == DamageModifier.SlightlyWeak ? 1.25f : 0f);
        }
        m_damage.m_blunt = F(m_damage.m_blunt, mods.m_blunt);
        m_damage.m_slash = F(m_damage.m_slash, mods.m_slash);
        m_damage.m_pierce = F(m_damage.m_pierce, mods.m_pierce);
        m_damage.m_chop = F(m_damage.m_chop, mods.m_chop);
        m_damage.m_pickaxe = F(m_damage.m_pickaxe, mods.m_pickaxe);
        m_damage.m_fire = F(m_damage.m_fire, mods.m_fire);
        m_damage.m_frost = F(m_damage.m_frost, mods.m_frost);
        m_damage.m_lightning = F(m_damage.m_lightning, mods.m_lightning);
        m_damage.m_poison = F(m_damage.m_poison, mods.m_poison);
        m_damage.m_spirit = F(m_damage.m_spirit, mods.m_spirit);
        significantModifier = m;
    }

    // The hit as it travels to the owner of what was hit.
    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_toolTier);
        pkg.Write(m_pushForce);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(),
            m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_toolTier = pkg.ReadShort();
        m_pushForce = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
    }

    // A copy of the hit as the owner receives it.
    internal HitData Sent()
    {
        var pkg = new ZPackage();
        Serialize(pkg);
        pkg.SetPos(0);
        var hit = new HitData();
        hit.Deserialize(ref pkg);
        return hit;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>
    /// The hit is serialized and read back as the owner would receive it, but RPC_Damage then runs
    /// on this same object. A hit made by a peer that does not own the piece is therefore dropped
    /// here, whereas the game routes it to the owner through the network view.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0L, hit.Sent());

    // On the owner: the hit after resistances lowers the stored health; at zero the piece breaks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damages, out _);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public short m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_trunkPrefab;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Chopping lowers the stored health; at zero the tree falls and leaves its trunk as a log.
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        hit = hit.Sent();
        hit.ApplyResistance(m_damageModifiers, out _);
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_trunkPrefab)
        {
            var log = Instantiate(m_trunkPrefab, transform.position, Quaternion.LookRotation(hit.m_dir.sqrMagnitude > 0f ? hit.m_dir : Vector3.forward));
            log.SetActive(true);
        }
        Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
}

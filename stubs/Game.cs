// Stand-in for the game's own classes (Valheim): items, inventory, characters, status effects, crafting and the
// item database, each doing the plain work that the mod's patches change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public bool m_equipped;

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public float GetArmor() => m_shared.m_armor + Math.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip() =>
            m_shared.m_description + "\n$item_quality: <color=orange>" + m_quality + "</color>\n$item_armor: <color=orange>" + GetArmor() + "</color>";

        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public float m_armor;
            public float m_armorPerLevel;

            internal SharedData Clone() => (SharedData)MemberwiseClone();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    /// <summary>Spawns one item of the prefab into the inventory, as crafting or picking it up does.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        AddItem(item);
        return item;
    }
}

public class HitData
{
    public DamageTypes m_damage;

    public struct DamageTypes
    {
        public float m_fire;
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_stamina = 100f;
    private readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_fire;
}

public class Humanoid : Character
{
    public float m_blockStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        m_stamina -= m_blockStaminaDrain;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;
}

public class Player : Humanoid
{
    private const float BaseEitrRegen = 2f;

    public static Player m_localPlayer;
    public CraftingStation m_currentStation;
    public float m_runSpeedFactor = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_eiterRegen = BaseEitrRegen;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => GetInventory().GetEquippedItems().Sum(item => item.GetArmor());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => m_runSpeedFactor;

    /// <summary>Recomputes the Eitr regeneration; the run stamina drain is a persistent field, as in the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        m_eiterRegen = BaseEitrRegen;
    }
}

public class Attack
{
    public Humanoid m_character;
    public float m_attackStamina = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;
}

public class StatusEffect : UnityEngine.Object
{
    /// <summary>The game's stable hash of the name: one djb2-style hash over the even characters, one over the odd, combined.</summary>
    public int NameHash()
    {
        int even = 5381;
        int odd = 5381;
        unchecked
        {
            for (int i = 0; i < name.Length; i++)
            {
                if (i % 2 == 0)
                    even = ((even << 5) + even) ^ name[i];
                else
                    odd = ((odd << 5) + odd) ^ name[i];
            }
            return even + odd * 1566083941;
        }
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(effect => effect.NameHash() == nameHash);

    /// <summary>Adds the effect of that name from ObjectDB; an effect that ObjectDB does not hold is not added.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime)
    {
        StatusEffect effect = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        if (effect != null && !HaveStatusEffect(nameHash))
            m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
}

public class CraftingStation : MonoBehaviour
{
    public int m_level = 1;

    public int GetLevel(bool checkExtensions = true) => m_level;
}

public class InventoryGui : MonoBehaviour
{
    public ItemDrop.ItemData m_craftUpgradeItem;

    /// <summary>Upgrades m_craftUpgradeItem: a new item of its prefab, a quality higher and without its custom data, takes its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftUpgradeItem == null)
            return;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(m_craftUpgradeItem);
        inventory.AddItem(m_craftUpgradeItem.m_dropPrefab).m_quality = m_craftUpgradeItem.m_quality + 1;
    }
}

public class ObjectDB : MonoBehaviour
{
    private static readonly string[,] VanillaCapes =
    {
        { "CapeFeather", "Feather Cape" }, { "CapeAsksvin", "Asksvin Cape" }, { "CapeLox", "Lox Cape" },
        { "CapeWolf", "Wolf Fur Cape" }, { "CapeAsh", "Ashen Cape" }, { "CapeDeerHide", "Deer Hide Cape" },
        { "CapeTrollHide", "Troll Hide Cape" }, { "CapeLinen", "Linen Cape" }, { "CapeDeepNorth", "Moose Cape" },
        { "CapeDeepNorthMage", "Cape of the Caller" }
    };

    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    /// <summary>Loads the vanilla content the mod works with: the capes and two status effects.</summary>
    private void Awake()
    {
        instance = this;
        for (int i = 0; i < VanillaCapes.GetLength(0); i++)
        {
            var cape = new GameObject(VanillaCapes[i, 0], typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = cape.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = VanillaCapes[i, 1];
            shared.m_icons = new[] { new Sprite { name = VanillaCapes[i, 0] } };
            shared.m_armor = 1f;
            shared.m_armorPerLevel = 1f;
            m_items.Add(cape);
        }
        m_StatusEffects.Add(new StatusEffect { name = "SlowFall" });
        m_StatusEffects.Add(new StatusEffect { name = "SetEffect_WolfArmor" });
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
}

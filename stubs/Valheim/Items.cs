// Stand-in for the game's own assembly (not the game): items, inventories, recipes, building pieces, crafting
// stations and chests, with the members GapCloser uses and the game's part of the methods it patches.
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
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // One item from its prefab, in the first free slot.
    public bool AddItem(GameObject prefab, int amount)
    {
        // Always returns true and never merges into an existing stack, and a full inventory puts
        // the item in slot 0,0 on top of another; the game's inventory adds to existing stacks
        // first and returns false when nothing fits.
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        data.m_gridPos = FreeSlot();
        m_inventory.Add(data);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(0, 0);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    // Every change of the items tells whoever listens, the owning player or chest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version number is read and thrown away, so only the layout that Save writes can be
        // read back; the game's loader uses this number to read older layouts.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            int data = pkg.ReadInt();
            for (int d = 0; d < data; d++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public bool m_upgrader;
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;
    }

    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public string m_dlc = "";

    private void Awake() => s_allPieces.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_allPieces.Remove(this);
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_inUse;
    private bool m_loading;
    public int m_loads;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
    }

    public Inventory GetInventory() => m_inventory;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    // The inventory is rebuilt from the stored items whenever the data revision changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
        m_loads++;
        return true;
    }

    // A change of the items is saved into the ZDO, which is a new revision that this chest has read.
    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }
}

/// <summary>
/// TombStone has no behaviour in this stub, while the game's tombstone holds a dead player's items.
/// </summary>
public class TombStone : MonoBehaviour { }

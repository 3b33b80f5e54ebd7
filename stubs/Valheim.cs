// Stand-in for Valheim's own classes (the game, assembly_valheim): a plain stand-in, not the real
// game. It holds the members the mod calls, computing counts, stacks, distances, wards and
// look-ups from what it is given, and ValheimWorld: a small vanilla world started as the game starts one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        // Valheim's own GetStableHashCode uses a different formula, so these values do not match
        // the hashes the game stores or looks up.
        uint hash = 2166136261;
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Localization
{
    private readonly Dictionary<string, string> m_words;

    public Localization(Dictionary<string, string> words)
    {
        m_words = words;
    }

    public static Localization instance { get; internal set; }

    // Each $token becomes its word; a token without one shows as [token].
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public class ZDO
{
    public long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) => m_ints[name] = value;
}

public class ZNetView : MonoBehaviour
{
    // The peer this process plays; while an RPC runs it is the owner's.
    internal static long s_localPeer = 1;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        // Every view gets a fresh ZDO owned by the local peer, whereas in the game the ZDO comes
        // from the network's ZDO manager and may belong to another peer.
        m_zdo = new ZDO { m_owner = s_localPeer };
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == s_localPeer;

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.m_owner = s_localPeer;
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);
    }

    // Delivers the call to the owner's handler, run as the owner's peer would run it.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null || !m_functions.TryGetValue(method, out var handler)) return;
        long sender = s_localPeer;
        s_localPeer = m_zdo.m_owner;
        try
        {
            handler(sender, parameters);
        }
        finally
        {
            s_localPeer = sender;
        }
    }

    public void Destroy()
    {
        m_zdo = null;
        Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        foreach (GameObject item in m_items) item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

public class WearNTear : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Trophy,
            Misc,
            Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(name.Replace("(Clone)", ""));
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // The game flags a drop that a piece left behind in its ZDO.
    public bool IsPiece() => m_nview.GetZDO().GetInt("piece") == 1;

    public void Load()
    {
        if (m_nview.GetZDO() != null) m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    // Fills the stacks already held, then free slots; answers whether all of it fitted.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = template.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == template.m_shared.m_name))
        {
            int added = Math.Max(0, Math.Min(amount, max - stack.m_stack));
            stack.m_stack += added;
            amount -= added;
        }
        while (amount > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_stack = Math.Min(amount, max);
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
            amount -= item.m_stack;
        }
        return amount == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// The quality and world-level arguments are ignored, so every stack with the name counts,
    /// whereas the game's CountItems filters items on them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Select(effect =>
        {
            GameObject made = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            made.transform.SetParent(baseParent, true);
            made.transform.localScale = made.transform.localScale * scale;
            return made;
        }).ToArray();
    }
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown
    }

    public static Player m_localPlayer;

    public EffectList m_pickupEffects = new EffectList();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private CraftingStation m_currentStation = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        return piece.m_resources.All(req => req.m_resItem == null ||
            m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(qualityLevel) * amount);
    }

    /// <summary>
    /// The piece's crafting station is ignored, whereas the game needs it in range for CanBuild.
    /// For IsKnown the game checks known materials and stations, while here the name list is never
    /// filled, so IsKnown gives false for every piece.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        return piece.m_resources.All(req => req.m_resItem == null ||
            m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements.Where(r => r.m_resItem != null))
        {
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
        }
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // The game learns recipes from the materials a player has found; this world has none to learn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateKnownRecipesList()
    {
    }

    // Nothing of the game (console, chat, menus) takes the input here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<Player> m_permitted = new List<Player>();

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    // False for a point inside an enabled ward that does not permit the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return !m_allAreas.Any(area => area.m_enabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius &&
                                       !area.m_permitted.Contains(Player.m_localPlayer));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance { get; private set; }

    // The last messages shown, newest last.
    public readonly List<string> m_lastMessages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        Console.WriteLine($"[{type}] {text}");
        m_lastMessages.Add(text);
        if (m_lastMessages.Count > 20) m_lastMessages.RemoveAt(0);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;

    private void Awake()
    {
        instance = this;
    }

    // The inventory panel itself is not part of this stand-in: nothing else to hide.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
    }

    // Answers whether the player holds enough for the requirement.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        return req.m_resItem != null && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(quality);
    }
}

public class StoreGui : MonoBehaviour
{
    // No trader's store is ever opened in this world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    // In play the game captures the mouse: the cursor is locked and hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public class Game : MonoBehaviour
{
    /// <summary>
    /// The body is empty here, whereas the game's own Game.Start sets up the play session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

// The game's part: builds a small vanilla world (its assets kept under an inactive holder, as
// prefabs are) and wakes it in Valheim's order: ZNetScene, ObjectDB, the GUI, the local player, Game.
public static class ValheimWorld
{
    private static readonly (string Prefab, string Token, string Word, ItemDrop.ItemData.ItemType Type, int Stack)[] Items =
    {
        ("Hammer", "item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1),
        ("Wood", "item_wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50),
        ("FineWood", "item_finewood", "Fine wood", ItemDrop.ItemData.ItemType.Material, 50),
        ("Iron", "item_iron", "Iron", ItemDrop.ItemData.ItemType.Material, 30),
        ("BoneFragments", "item_bonefragments", "Bone fragments", ItemDrop.ItemData.ItemType.Material, 50),
        ("TrophyBoar", "item_trophy_boar", "Boar trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyNeck", "item_trophy_neck", "Neck trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyDeer", "item_trophy_deer", "Deer trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyGreydwarf", "item_trophy_greydwarf", "Greydwarf trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyFrostTroll", "item_trophy_frosttroll", "Troll trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyDraugr", "item_trophy_draugr", "Draugr trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyWolf", "item_trophy_wolf", "Wolf trophy", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("AncientSeed", "item_ancientseed", "Ancient seed", ItemDrop.ItemData.ItemType.Material, 50),
        ("WitheredBone", "item_witheredbone", "Withered bone", ItemDrop.ItemData.ItemType.Material, 50)
    };

    private static Transform s_assets;

    public static void Start()
    {
        var words = new Dictionary<string, string>
        {
            ["piece_chest_wood"] = "Chest", ["piece_workbench"] = "Workbench", ["piece_darkwood_arch"] = "Darkwood arch", ["wood_floor"] = "Wood floor"
        };
        Localization.instance = new Localization(words);
        GameObject holder = new GameObject("_Assets");
        holder.SetActive(false);
        s_assets = holder.transform;

        GameObject chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container));
        Model(chest, "chest");
        GameObject arch = Prefab("piece_darkwood_arch", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        Model(arch, "darkwood");
        GameObject workbench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        GameObject floor = Prefab("wood_floor", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        var pieces = new List<GameObject> { chest, arch, workbench, floor };
        foreach (GameObject piece in pieces)
        {
            piece.GetComponent<Piece>().m_name = "$" + piece.name;
            piece.GetComponent<Piece>().m_icon = Icon(piece.name);
        }

        PieceTable hammerTable = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        hammerTable.m_pieces.AddRange(new[] { workbench, chest, floor });

        var items = new List<GameObject>();
        foreach (var def in Items)
        {
            GameObject item = Prefab(def.Prefab, typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + def.Token;
            shared.m_description = "$" + def.Token + "_description";
            shared.m_itemType = def.Type;
            shared.m_maxStackSize = def.Stack;
            shared.m_icons = new[] { Icon(def.Prefab) };
            shared.m_buildPieces = def.Prefab == "Hammer" ? hammerTable : null;
            words[def.Token] = def.Word;
            words[def.Token + "_description"] = "A " + def.Word.ToLowerInvariant() + ".";
            items.Add(item);
        }

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(pieces);
        main.AddComponent<ObjectDB>().m_items.AddRange(items);
        main.AddComponent<Game>();
        main.SetActive(true);

        GameObject gui = new GameObject("IngameGui", typeof(RectTransform));
        gui.SetActive(false);
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        InventoryGui inventoryGui = gui.AddComponent<InventoryGui>();
        inventoryGui.m_container = (RectTransform)new GameObject("Container", typeof(RectTransform)).transform;
        inventoryGui.m_container.SetParent(gui.transform, false);
        inventoryGui.m_container.gameObject.AddComponent<Image>().sprite = Icon("panel_bkg");
        GameObject containerName = new GameObject("ContainerName", typeof(RectTransform));
        containerName.transform.SetParent(inventoryGui.m_container, false);
        inventoryGui.m_containerName = containerName.AddComponent<TextMeshProUGUI>();
        inventoryGui.m_containerName.font = new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
        gui.SetActive(true);
        new GameObject("Main Camera").AddComponent<GameCamera>();

        GameObject playerObject = new GameObject("Player");
        playerObject.SetActive(false);
        Player player = playerObject.AddComponent<Player>();
        player.m_pickupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_Pickup") } };
        playerObject.SetActive(true);
        Player.m_localPlayer = player;
        player.UpdateKnownRecipesList();
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_assets, false);
        foreach (Type type in components) prefab.AddComponent(type);
        return prefab;
    }

    private static void Model(GameObject piece, string material)
    {
        GameObject model = new GameObject("New");
        model.transform.SetParent(piece.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = piece.name };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = material };
    }

    private static Sprite Icon(string name)
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}

// Stand-in for the game's own assembly (not the game): its version, the world and scene (Game, ZNetScene, ZDOs,
// ZPackage), saving, the HUD, the console and the GUI classes GapCloser uses. Its classes are in the global
// namespace as the game's are. Methods a fix patches do the game's part the fix's comments describe, no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => $"{m_major}.{m_minor}.{m_patch}";
}

public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 20);
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    // A prefab instance's name without the engine's "(Clone)" suffix.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private PlayerProfile m_playerProfile = new PlayerProfile("Character");
    public int m_saves;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    // Writes the local player's known recipes into the profile and the profile to its file.
    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false)
    {
        m_saves++;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    // The local player entering the world: made at the spawn point, then told it spawned.
    public Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(false);
        return player;
    }
}

public class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public enum SaveDataType { World, Character }

public class SaveFile
{
    public string PathPrimary;
    public FileHelpers.FileSource m_source;
}

public class SaveWithBackups
{
    public SaveFile PrimaryFile;
}

public class PlayerProfile
{
    public string m_filename;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public PlayerProfile(string filename) { m_filename = filename; }

    /// <summary>
    /// Here the folder is under the system temp path, not the game's own save folder.
    /// </summary>
    public static string SaveFolder = Path.Combine(Path.GetTempPath(), "valheim_characters");

    public string GetPath() => Path.Combine(SaveFolder, m_filename + ".fch");

    public void SavePlayerData(Player player)
    {
        m_knownRecipes.Clear();
        m_knownRecipes.UnionWith(player.GetKnownRecipes());
    }

    public void LoadPlayerData(Player player) { foreach (var name in m_knownRecipes) player.AddKnownRecipe(name); }

    public void Save()
    {
        // Writes only the known recipe names, one per line. The game's character file holds the
        // whole profile.
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllLines(GetPath(), m_knownRecipes.OrderBy(r => r));
    }
}

public static class SaveSystem
{
    public static readonly List<string> Backups = new List<string>();

    // A character is found by its file name when its file is on disk or known to the game's cloud storage.
    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        // Only the current profile is found here, by its exact file name, and whether its file
        // exists is never checked. The game looks through its saved characters.
        var profile = Game.instance?.GetPlayerProfile();
        save = profile != null && profile.m_filename == name ? new SaveWithBackups { PrimaryFile = new SaveFile { PathPrimary = profile.GetPath(), m_source = profile.m_fileSource } } : null;
        return save != null;
    }

    // The game's own backup of a save file; the stand-in cloud storage keeps it by name.
    private static bool CreateBackup(SaveFile saveFile, DateTime now, FileHelpers.FileSource source)
    {
        if (source != FileHelpers.FileSource.Cloud) return false;
        Backups.Add(Path.GetFileName(saveFile.PathPrimary) + "_backup_" + now.ToString("yyyyMMdd-HHmmss"));
        return true;
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() => (int)m_stream.Length;
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

public static class ZDOVars
{
    public static int s_items = "items".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public string m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public bool m_distant;

    public uint DataRevision { get; set; }
    public Vector3 GetPosition() => m_position;
    public byte[] GetByteArray(int hash) => m_byteArrays.TryGetValue(hash, out var data) ? data : null;

    // Any change of the data is a new revision, as the game counts it.
    public void Set(int hash, byte[] data)
    {
        m_byteArrays[hash] = data;
        DataRevision++;
    }

}

public static class ZDOMan
{
    // Every object of the world that the scene makes when it is near.
    public static readonly List<ZDO> s_objects = new List<ZDO>();

    public static ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefab };
        s_objects.Add(zdo);
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZNetScene.s_creating != null) { m_zdo = ZNetScene.s_creating; ZNetScene.s_creating = null; }
        else m_zdo = new ZDO { m_position = transform.position };
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Always true here, whereas in the game ownership follows the object's network owner.
    /// </summary>
    public bool IsOwner() => true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static ZDO s_creating;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public float m_nearRange = 64f;

    // Public here: GapCloser names it with nameof.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    private void Update()
    {
        var center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        foreach (var zdo in ZDOMan.s_objects)
            if (zdo.m_distant) m_tempCurrentDistantObjects.Add(zdo);
            else if (Utils.DistanceXZ(zdo.m_position, center) < m_nearRange) m_tempCurrentObjects.Add(zdo);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    // Both phases of a frame's object creating share one count; the loading screen makes ten times as many.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int maxCreatedPerFrame = InLoadingScreen() ? 100 : 10;
        int created = 0;
        CreateObjectsSorted(currentNearObjects, maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, maxCreatedPerFrame, ref created);
    }

    // Near objects, nearest first, while the frame's count is below its limit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        var center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        int limit = maxCreatedPerFrame;
        var sorted = currentNearObjects.Where(z => !m_instances.ContainsKey(z)).OrderBy(z => Utils.DistanceXZ(z.m_position, center)).ToList();
        int index = 0;
        while (index < sorted.Count && created < limit)
        {
            CreateObject(sorted[index]);
            created++;
            index++;
        }
    }

    // Distant objects after the near ones, while the count is at most the limit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        if (created > maxCreatedPerFrame) return;
        foreach (var zdo in objects)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            CreateObject(zdo);
            created++;
            if (created > maxCreatedPerFrame) break;
        }
    }

    public GameObject Create(ZDO zdo) => CreateObject(zdo);

    private GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.m_prefab);
        s_creating = zdo;
        var made = prefab != null ? Instantiate(prefab, zdo.m_position, zdo.m_rotation) : new GameObject(zdo.m_prefab ?? "object");
        if (prefab == null) { made.transform.position = zdo.m_position; made.AddComponent<ZNetView>(); }
        s_creating = null;
        m_instances[zdo] = made.GetComponent<ZNetView>();
        return made;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InLoadingScreen() => Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();

    // Every object of the world near the point has been made.
    public bool IsAreaReady(Vector3 point) =>
        ZDOMan.s_objects.All(z => z.m_distant || Utils.DistanceXZ(z.m_position, point) >= m_nearRange || m_instances.ContainsKey(z));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

/// <summary>
/// Translating here only strips the "$item_" prefix, whereas the game looks the text up in its
/// language tables.
/// </summary>
public class Localization
{
    public static Localization instance = new Localization();

    // "$item_sword" reads as "sword".
    public string Localize(string text) => text != null && text.StartsWith("$item_") ? text.Substring(6) : text;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool important = false) => m_shown.Add(type + ": " + text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        m_loadingScreen = gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
    }

    // The loading screen fades in while the local player teleports and out after, over the fade duration.
    private void Update()
    {
        var player = Player.m_localPlayer;
        float target = player != null && player.IsTeleporting() ? 1f : 0f;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, target, Time.deltaTime / GetFadeDuration(player));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float GetFadeDuration(Player player) => 1f;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public int m_craftingPanelUpdates;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    // Redraws the recipe list from the local player's known recipes, and the selected recipe's requirements.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        m_craftingPanelUpdates++;
        m_requirementTexts.Clear();
        if (m_selectedRecipe == null || Player.m_localPlayer == null) return;
        foreach (Piece.Requirement req in m_selectedRecipe.m_resources)
            if (req.m_resItem != null && req.m_amount > 0) SetupRequirement(req, Player.m_localPlayer, 1);
    }

    // Shows one requirement: the amount the player carries over the amount needed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SetupRequirement(Piece.Requirement req, Player player, int quality)
    {
        instance.m_requirementTexts.Add(player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + req.m_amount);
        return true;
    }

    // Crafts the selected recipe: takes its resources and adds the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        var recipe = m_selectedRecipe;
        if (recipe == null || !player.HaveRequirements(recipe, false, 1, 1)) return;
        player.ConsumeResources(recipe.m_resources, 1, -1, 1);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }

    public Recipe m_selectedRecipe;
    // The amount texts of the selected recipe's requirements, as the crafting panel shows them.
    public readonly List<string> m_requirementTexts = new List<string>();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    private void Awake() => instance = this;
}

public class DLCMan
{
    public static DLCMan instance = new DLCMan();
    /// <summary>
    /// Always false here, whereas the game asks the platform whether the content is installed.
    /// </summary>
    public bool IsDLCInstalled(string name) => false;
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent m_action;

        // Constructing a command registers it.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            // isCheat is ignored, so every registered command can run. The game refuses cheat
            // commands unless cheats are on.
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    // Registers the game's own commands, once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "shows the commands", args =>
        {
            foreach (var command in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("> " + text);
    }

    // A typed line: the first word picks the command.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored here: no command is ever refused.
        var args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;
}

// The host's part inside one machine: the game's singletons, the plugins loaded as BepInEx would, the small world
// (the local player with a kit, a dungeon entrance with its location and generator) and the host actions.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using static ItemDrop.ItemData.ItemType;

/// <summary>
/// Holds one machine's world and turns each input line into a host action. Boot must run before any
/// action, since Act and its helpers read the player and id it sets.
/// </summary>
public static class Host
{
    /// <summary>
    /// Sword and axe are both one-handed, so equipping one after the other exercises what happens
    /// when the right hand is already full.
    /// </summary>
    static readonly ItemDrop.ItemData[] Kit = { Item("sword", OneHandedWeapon), Item("axe", OneHandedWeapon), Item("shield", Shield) };
    /// <summary>
    /// Stays null on a dedicated server, which builds no world; Equip and Move then do nothing.
    /// </summary>
    static Player? _player;
    static long _id;

    /// <summary>Starts this machine as host, server or client, and returns what runs one host action.</summary>
    public static Action<string> Boot(string role, string? config, long id)
    {
        if (role != "host") ManualLogSource.Machine = $"[{role}] ";
        _id = id;
        ZNet.instance = new ZNet(role != "client");
        // Registers this machine under id in the process-wide peer table, with itself as server
        // until AddPeer on a client changes it.
        ZRoutedRpc.instance = new ZRoutedRpc(id);
        ZoneSystem.instance = new ZoneSystem();
        UnifiedPopup.instance = new UnifiedPopup();
        Chat.instance = new Chat();
        Chainloader.Load(config,
            typeof(VentureValheim.LocationReset.LocationResetPlugin), typeof(DualWield.DualWield), typeof(DrasaTro.Plugin));
        if (role != "server") BuildWorld(id);
        return Act;
    }

    static void BuildWorld(long playerId)
    {
        var prefab = new GameObject("Crypt2");
        prefab.AddComponent<Location>().m_generator = new GameObject("Crypt2 dungeon").AddComponent<DungeonGenerator>();
        // string.GetHashCode differs between processes, but the table and the entrance ZDO get the
        // same value, so they match within a run.
        var hash = prefab.name.GetHashCode();
        ZoneSystem.instance!.m_locationsByHash[hash] = new ZoneSystem.ZoneLocation
        {
            m_prefabName = prefab.name,
            m_prefab = new SoftReference<GameObject>(prefab),
            m_exteriorRadius = 12f,
            m_interiorRadius = 32f,
        };
        var entrance = Spawn("Crypt2 entrance", 0f, 0f);
        entrance.AddComponent<LocationProxy>();
        entrance.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, hash);
        var dungeon = Spawn("Crypt2 dungeon", 0f, 0f);
        dungeon.AddComponent<DungeonGenerator>();
        dungeon.AddComponent<ZNetView>();
        _player = Spawn("Player", 6f, 0f).AddComponent<Player>();
        _player.m_playerID = playerId;
        Player.m_localPlayer = _player;
    }

    static void Act(string line)
    {
        // Split into at most two parts: move 4 5 gives the action move and rest 4 5.
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "chat": Chat.instance!.InputText(rest); break;
            case "yes": case "no": UnifiedPopup.Press(words[0] == "yes"); break;
            case "equip": Equip(rest); break;
            case "move": Move(rest.Split(' ')); break;
            case "grave": Spawn("grave", 3f, 2f).AddComponent<TombStone>(); break;
            case "piece": Spawn("piece", -3f, 2f).AddComponent<Piece>().m_creator = _player!.GetPlayerID(); break;
            case "terrain": Spawn("terrain", 2f, -3f).AddComponent<TerrainModifier>(); break;
            case "visitor": Spawn("visitor", -2f, -2f).AddComponent<Player>(); break;
            case "wait":
                // Runs frames until game time passes the given seconds.
                for (var end = Time.time + Number(rest); Time.time < end;) MonoBehaviour.RunFrame();
                break;
            // A fresh object under the same id drops every registered function and resets the
            // server to this id before the new peer is added.
            case "join": ZRoutedRpc.instance = new ZRoutedRpc(_id); goto case "peer";
            case "peer": ZRoutedRpc.instance!.AddPeer(long.Parse(rest)); break;
            default: Console.WriteLine("Actions: chat TEXT, yes, no, equip sword|axe|shield, move X Z, grave, piece, terrain, visitor, wait SECONDS, join SERVER"); break;
        }
        MonoBehaviour.RunFrame();
    }

    static void Equip(string name)
    {
        var item = Array.Find(Kit, candidate => candidate.m_shared.m_name == name);
        if (item == null || _player == null) return;
        _player.EquipItem(item);
        Console.WriteLine($"[Hands] right: {_player.m_rightItem?.m_shared.m_name ?? "empty"}, left: {_player.m_leftItem?.m_shared.m_name ?? "empty"}");
    }

    static void Move(string[] xz)
    {
        // xz[^1] is the last word, so move 4 5 puts the player at x 4, z 5, and move 4 at x 4, z
        // 4.
        if (_player != null) _player.transform.position = new Vector3(Number(xz[0]), 0f, Number(xz[^1]));
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type) =>
        new() { m_shared = { m_name = name, m_itemType = type } };

    static GameObject Spawn(string name, float x, float z)
    {
        var root = new GameObject(name);
        root.transform.position = new Vector3(x, 0f, z);
        // Placed in the active scene so scans of its root objects, as in TryReset and
        // TerrainModifier.GetAllInstances, find it.
        SceneManager.MoveGameObjectToScene(root, SceneManager.GetActiveScene());
        return root;
    }
}

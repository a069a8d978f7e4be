// Stand-in for Valheim's game types that DrasaTro calls: the player and their hands, chat, center messages, popups,
// the network (routed calls between the machines of this process), zones, locations, dungeons and what can stand in a
// dungeon's area. Only what the plugin calls and what the example needs to build a world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public bool m_equipped;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public enum ItemType { OneHandedWeapon = 3, Shield = 5, Torch = 15 }
    }
}

public class Humanoid : MonoBehaviour
{
    public ItemDrop.ItemData? m_rightItem;
    public ItemDrop.ItemData? m_leftItem;

    /// <summary>The game's plain equip: a one-handed weapon to the right hand, a shield to the left.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch && m_leftItem == null)
            {
                var torch = m_rightItem;
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = torch;
                m_leftItem.m_equipped = true;
            }
            UnequipItem(m_rightItem, triggerEquipEffects);
            if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                UnequipItem(m_leftItem, triggerEquipEffects);
            m_rightItem = item;
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData? item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;
    public long m_playerID;

    public long GetPlayerID() => m_playerID;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class Chat
{
    public static Chat? instance;

    /// <summary>The player pressed enter on a typed line: it goes out as a chat line.</summary>
    public void InputText(string text) => Console.WriteLine($"[Chat] {text}");
}

public class UnifiedPopup
{
    public static UnifiedPopup? instance;
    public GameObject fullScreenBackgroundCover = new("cover");
    readonly Stack<YesNoPopup> m_popups = new();

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance?.m_popups.Count > 0;

    public static void Push(YesNoPopup popup)
    {
        instance!.m_popups.Push(popup);
        Console.WriteLine($"[Popup] {popup.m_header}\n{popup.m_text}\n[Yes] [No]");
    }

    public static void Pop() => instance!.m_popups.Pop();

    /// <summary>The host clicks a button of the open popup.</summary>
    public static void Press(bool yes)
    {
        if (!IsVisible()) return;
        var popup = instance!.m_popups.Peek();
        (yes ? popup.m_yes : popup.m_no)();
    }
}

public class YesNoPopup
{
    internal readonly string m_header, m_text;
    internal readonly Action m_yes, m_no;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText, bool closeOnEscape)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public class ZNet
{
    public static ZNet? instance;
    readonly bool m_isServer;

    public ZNet(bool isServer) => m_isServer = isServer;

    public bool IsServer() => m_isServer;
}

/// <summary>
/// Routed calls between the machines of this process. Each machine puts its delivery under its peer id into a table in
/// AppDomain data, which holds framework types only, so machines in different load contexts reach each other.
/// </summary>
public class ZRoutedRpc
{
    const string PeerTable = "ZRoutedRpc.peers";
    public static ZRoutedRpc? instance;
    readonly long m_id;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new();
    long m_server;

    public ZRoutedRpc(long id)
    {
        m_id = m_server = id;
        Peers()[id] = (sender, method, parameters) =>
        {
            if (m_functions.TryGetValue(method, out var function)) function(sender, parameters);
        };
    }

    static Dictionary<long, Action<long, string, object[]>> Peers()
    {
        if (AppDomain.CurrentDomain.GetData(PeerTable) is not Dictionary<long, Action<long, string, object[]>> peers)
            AppDomain.CurrentDomain.SetData(PeerTable, peers = new());
        return peers;
    }

    /// <summary>A machine connected. A client's only peer is its server.</summary>
    public void AddPeer(long uid)
    {
        if (ZNet.instance?.IsServer() == false) m_server = uid;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, p) => f(sender);

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, p) => f(sender, (T)p[0], (U)p[1]);

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name] = (sender, p) => f(sender, (T)p[0], (U)p[1], (V)p[2], (B)p[3]);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(m_server, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (Peers().TryGetValue(targetPeerID, out var peer)) peer(m_id, methodName, parameters);
    }
}

public class ZoneSystem
{
    public static ZoneSystem? instance;
    public readonly Dictionary<int, ZoneLocation> m_locationsByHash = new();

    public ZoneLocation? GetLocation(int hash) => m_locationsByHash.TryGetValue(hash, out var location) ? location : null;

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab = new(null);
        public float m_exteriorRadius;
        public float m_interiorRadius;
    }
}

/// <summary>An asset that is loaded on demand: Asset is there between Load and Release.</summary>
public class SoftReference<T> where T : class
{
    readonly T? m_asset;
    int m_loads;

    public SoftReference(T? asset) => m_asset = asset;

    public bool IsValid => m_asset != null;
    public bool IsLoaded => m_loads > 0;
    public T? Asset => IsLoaded ? m_asset : null;
    public void Load() => m_loads++;
    public void Release() => m_loads--;
}

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public DungeonGenerator? m_generator;
}

public class LocationProxy : MonoBehaviour
{
    public ZNetView? m_nview => GetComponent<ZNetView>();
}

public class DungeonGenerator : MonoBehaviour
{
    public Vector3 m_zoneSize = new(64f, 64f, 64f);
    public ZNetView? m_nview => GetComponent<ZNetView>();
}

/// <summary>A networked object of this machine's world: always valid, and owned here.</summary>
public class ZNetView : MonoBehaviour
{
    readonly ZDO m_zdo = new();

    public bool IsValid() => true;
    public bool IsOwner() => true;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    readonly Dictionary<int, int> m_ints = new();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetHashCode();
}

public class TombStone : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() => m_creator;
}

public class TerrainModifier : MonoBehaviour
{
    public static List<TerrainModifier> GetAllInstances() =>
        SceneManager.GetActiveScene().GetRootGameObjects().Select(root => root.GetComponent<TerrainModifier>()).OfType<TerrainModifier>().ToList();
}

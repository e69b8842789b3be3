// Stand-in for the game (assembly_valheim.dll): a plain replacement with the classes and members
// that the plug-in, Jotunn's stand-in, the example and the tests call, in the global namespace like
// the game's own. The network part runs every game in this one process (see ZNet).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Mimics the game classes the plug-in touches with plain fields: items stack per prefab, traders
/// filter offers by global key, and ZNet simulates a host and its peers inside one process. Routed
/// calls are run by ZNet.Update only when they target this game or a peer marked as having mods.
/// While a peer's handler runs, ZNet.instance, ZRoutedRpc.instance and Player.m_localPlayer point
/// at that peer, and they are restored afterwards.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Adds to the stack of the same prefab, or a new item copied from the prefab.
    /// </summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (item == null)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 0;
            m_inventory.Add(item);
        }
        item.m_stack += amount;
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
            m_inventory.Remove(item);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Humanoid : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 25f;
    public readonly List<string> m_messages = new List<string>();
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public bool IsDead() => m_health <= 0f;

    /// <summary>
    /// Kept, and printed as "[name] text".
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_messages.Add(msg);
        Console.WriteLine($"[{m_name}] {msg}");
    }

    /// <summary>
    /// The game's own use of an item; the stand-in only tells which item was used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        Message(MessageHud.MessageType.TopLeft, "Used " + item.m_shared.m_name);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public ZDOID m_zdoid;

    public string GetPlayerName() => m_name;

    public ZDOID GetZDOID() => m_zdoid;

    public bool IsTeleportable() => m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);

    /// <summary>
    /// The game's TeleportTo starts a timed teleport and returns false when one is already under
    /// way; this stub moves the transform at once and always returns true.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        return m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class Localization
{
    public static Localization instance = new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
}

/// <summary>
/// Another game on the network, as the host adds it (OnNewConnection gives it its id). One that
/// runs the mods runs the same handlers as this game, as itself.
/// </summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Player m_player;
    public bool m_server;
    public bool m_hasMods;
    internal ZNet m_net;
    internal ZRoutedRpc m_rpc;
}

/// <summary>
/// The local game: the host (server) or a client. Routed calls wait in a queue and are
/// delivered by the next frame's Update.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Whether the next ZNet to wake is the server.</summary>
    public static bool m_openServer = true;

    private static long s_lastUid;
    public long m_uid;
    private bool m_server;
    private ZRoutedRpc m_routedRpc;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal readonly List<Call> m_calls = new List<Call>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_server = m_openServer;
        m_uid = ++s_lastUid;
        m_routedRpc = ZRoutedRpc.instance = new ZRoutedRpc(this, m_uid, new Dictionary<string, Delegate>());
    }

    public bool IsServer() => m_server;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_uid = ++s_lastUid;
        peer.m_net = new ZNet { m_server = peer.m_server, m_uid = peer.m_uid };
        peer.m_rpc = new ZRoutedRpc(this, peer.m_uid, m_routedRpc.m_functions);
        m_peers.Add(peer);
    }

    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.Find(p => p.m_server);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (var peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_player != null ? new ZDOID(peer.m_uid, 1U) : ZDOID.None });
        return list;
    }

    private void Update()
    {
        var calls = m_calls.ToArray();
        m_calls.Clear();
        foreach (var call in calls)
        {
            ZNetPeer peer = m_peers.Find(p => p.m_uid == call.m_target);
            if ((call.m_target != m_uid && (peer == null || !peer.m_hasMods)) || !m_routedRpc.m_functions.TryGetValue(call.m_method, out Delegate handler))
                continue;
            ZNet net = instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            Player player = Player.m_localPlayer;
            if (peer != null)
            {
                instance = peer.m_net;
                ZRoutedRpc.instance = peer.m_rpc;
                Player.m_localPlayer = peer.m_player;
            }
            try
            {
                handler.DynamicInvoke(new object[] { call.m_sender }.Concat(call.m_args).ToArray());
            }
            finally
            {
                instance = net;
                ZRoutedRpc.instance = rpc;
                Player.m_localPlayer = player;
            }
        }
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    internal struct Call
    {
        public long m_target;
        public long m_sender;
        public string m_method;
        public object[] m_args;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly ZNet m_net;
    private readonly long m_id;
    internal readonly Dictionary<string, Delegate> m_functions;

    internal ZRoutedRpc(ZNet net, long id, Dictionary<string, Delegate> functions)
    {
        m_net = net;
        m_id = id;
        m_functions = functions;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_net.m_calls.Add(new ZNet.Call { m_target = targetPeerID, m_sender = m_id, m_method = methodName, m_args = parameters });
    }
}

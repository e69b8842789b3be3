// The host's part, as BepInEx and the game would do it: loads Jotunn and the plug-in, then starts a
// small game world around them. The tests use it too.
using System;
using System.Collections.Generic;
using System.Linq;
using PlayerTeleportScroll;
using UnityEngine;

namespace Example
{
    public sealed class World : IDisposable
    {
        private readonly List<GameObject> m_objects = new List<GameObject>();

        public Plugin Plugin { get; private set; }
        public Player Alice { get; private set; }
        public Trader Haldor { get; private set; }

        /// <summary>
        /// As BepInEx does: Jotunn first, then the plug-in that depends on it.
        /// </summary>
        public static World Load()
        {
            var world = new World();
            GameObject manager = world.New("BepInEx_Manager");
            manager.AddComponent<Jotunn.Main>();
            world.Plugin = manager.AddComponent<Plugin>();
            return world;
        }

        /// <summary>
        /// The game's scene: prefabs, ObjectDB, the network as host or client, Alice and Haldor.
        /// </summary>
        public void Start(bool server)
        {
            var scene = New("_NetScene").AddComponent<ZNetScene>();
            foreach (var name in new[] { "Thunderstone", "Coins", "GreydwarfEye", "Resin", "CopperOre" })
            {
                ItemDrop item = New(name).AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                item.m_itemData.m_shared.m_teleportable = name != "CopperOre";
                item.m_itemData.m_dropPrefab = item.gameObject;
                scene.m_prefabs.Add(item.gameObject);
            }
            var glow = new GameObject("model");
            glow.AddComponent<MeshRenderer>();
            glow.AddComponent<Light>();
            glow.transform.SetParent(scene.m_prefabs[0].transform, false);
            GameObject workbench = New("piece_workbench");
            workbench.AddComponent<CraftingStation>();
            scene.m_prefabs.Add(workbench);

            // ObjectDB wakes with its items in place, as the game's scene holds them.
            GameObject main = New("_GameMain");
            main.SetActive(false);
            ObjectDB db = main.AddComponent<ObjectDB>();
            db.m_items.AddRange(scene.m_prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
            main.AddComponent<ZoneSystem>();
            main.SetActive(true);

            ZNet.m_openServer = server;
            ZNet net = New("_ZNet").AddComponent<ZNet>();
            Alice = NewPlayer("Alice");
            Alice.m_zdoid = new ZDOID(net.m_uid, 1U);
            Player.m_localPlayer = Alice;

            Haldor = New("Haldor(Clone)").AddComponent<Trader>();
            Haldor.m_items.Add(new Trader.TradeItem { m_prefab = db.GetItemPrefab("Resin").GetComponent<ItemDrop>(), m_stack = 10, m_price = 20 });
        }

        /// <summary>
        /// Another game connects: the server, or a player (none while loading), with or without
        /// the mods.
        /// </summary>
        public ZNetPeer Join(string name, bool hasMods, bool server = false, bool loading = false)
        {
            var peer = new ZNetPeer { m_playerName = name, m_server = server, m_hasMods = hasMods, m_player = server || loading ? null : NewPlayer(name) };
            ZNet.instance.OnNewConnection(peer);
            return peer;
        }

        /// <summary>
        /// Alice buys what Haldor offers under that name.
        /// </summary>
        public void Buy(string name)
        {
            Trader.TradeItem item = Haldor.GetAvailableItems().First(i => i.m_prefab.name == name);
            Alice.GetInventory().AddItem(item.m_prefab.gameObject, item.m_stack);
        }

        public ItemDrop.ItemData Carried(string name) => Alice.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == name);

        /// <summary>
        /// Alice uses the first item of that name, as the game does from her inventory.
        /// </summary>
        public void Use(string name) => Alice.UseItem(Alice.GetInventory(), Carried(name), true);

        public void Dispose()
        {
            foreach (var gameObject in Enumerable.Reverse(m_objects))
                UnityEngine.Object.Destroy(gameObject);
        }

        private Player NewPlayer(string name)
        {
            Player player = New(name).AddComponent<Player>();
            player.m_name = name;
            return player;
        }

        private GameObject New(string name)
        {
            var gameObject = new GameObject(name);
            m_objects.Add(gameObject);
            return gameObject;
        }
    }
}

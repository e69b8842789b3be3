// Stand-in for Jotunn, the modding library (a BepInEx plug-in): a small working replacement with
// the members that the plug-in calls. It patches the game with Harmony to register custom items
// when ObjectDB wakes and to report config synchronisation when a client joins a modded server.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private readonly Harmony m_harmony = new Harmony(ModGuid);

        private void Awake() => m_harmony.PatchAll(typeof(Main).Assembly);

        /// <summary>
        /// Unloading the library ends its session: patches off, managers emptied.
        /// </summary>
        private void OnDestroy()
        {
            m_harmony.UnpatchSelf();
            PrefabManager.Reset();
            ItemManager.Reset();
            SynchronizationManager.Reset();
            LocalizationManager.Instance = new LocalizationManager();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                PrefabManager.VanillaPrefabsAvailable();
                ItemManager.Instance.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class NewConnectionPatch
        {
            /// <summary>
            /// Only the event is raised here and no config values come from the server. Jotunn
            /// itself applies the server's admin-only settings on the client as part of
            /// synchronizing.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer() && peer.m_server && peer.m_hasMods)
                    SynchronizationManager.Synchronized();
            }
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; } = "";
        public int MinStationLevel { get; set; } = 1;
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Clones the vanilla base prefab under the new name; the base stays as it was.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(PrefabManager.GetVanillaPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            ItemDrop.ItemData item = ItemDrop.m_itemData;
            item.m_dropPrefab = ItemPrefab;
            item.m_shared.m_name = itemConfig.Name;
            item.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Icon != null)
                item.m_shared.m_icons = new[] { itemConfig.Icon };
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (!m_translations.TryGetValue(language, out var known))
                m_translations[language] = known = new Dictionary<string, string>();
            foreach (var token in tokens)
                known[token.Key] = token.Value;
        }

        /// <summary>
        /// The text in the game's language, else in English, else the word itself.
        /// </summary>
        public string TryTranslate(string word)
        {
            foreach (var language in new[] { Localization.instance.GetSelectedLanguage(), "English" })
                if (m_translations.TryGetValue(language, out var tokens) && tokens.TryGetValue(word.TrimStart('$'), out string text))
                    return text;
            return word;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static bool s_vanillaPrefabsAvailable;

        public static event Action OnVanillaPrefabsAvailable;

        internal static void VanillaPrefabsAvailable()
        {
            if (s_vanillaPrefabsAvailable)
                return;
            s_vanillaPrefabsAvailable = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static GameObject GetVanillaPrefab(string name) => ObjectDB.instance?.GetItemPrefab(name) ?? ZNetScene.instance?.GetPrefab(name);

        internal static void Reset()
        {
            s_vanillaPrefabsAvailable = false;
            OnVanillaPrefabsAvailable = null;
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> m_items = new List<CustomItem>();

        public static ItemManager Instance { get; private set; } = new ItemManager();

        public static event Action OnItemsRegistered;

        public void AddItem(CustomItem customItem) => m_items.Add(customItem);

        /// <summary>
        /// Puts each item into ObjectDB and ZNetScene, with a recipe built from its config.
        /// </summary>
        internal void Register(ObjectDB db)
        {
            foreach (var item in m_items)
            {
                db.m_items.Add(item.ItemPrefab);
                ZNetScene.instance?.m_prefabs.Add(item.ItemPrefab);
                ItemConfig config = item.ItemConfig;
                db.m_recipes.Add(new Recipe
                {
                    m_item = item.ItemDrop,
                    m_amount = config.Amount,
                    m_enabled = config.Enabled,
                    m_craftingStation = ZNetScene.instance?.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>(),
                    m_minStationLevel = config.MinStationLevel,
                    m_resources = config.Requirements
                        .Select(r => new Piece.Requirement { m_resItem = db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover })
                        .Where(r => r.m_resItem != null)
                        .ToArray()
                });
            }
            OnItemsRegistered?.Invoke();
        }

        internal static void Reset()
        {
            Instance = new ItemManager();
            OnItemsRegistered = null;
        }
    }

    /// <summary>
    /// Empty here; in Jotunn the args tell whether this was the initial synchronization.
    /// </summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void Synchronized() => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());

        internal static void Reset() => OnConfigurationSynchronized = null;
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public static LocalizationManager Instance { get; internal set; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => m_localization;
    }

    public class GUIManager
    {
        public static bool InputBlocked { get; private set; }

        /// <summary>
        /// Only the flag is set here. Jotunn also blocks the player's and camera's input and shows
        /// the cursor while blocked.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        VersionCheckOnly = 1
    }

    public enum VersionStrictness
    {
        Minor = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, so no versions are compared. Jotunn uses them to check
        /// mod versions between client and server on connection.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

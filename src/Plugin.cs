/*
 * Adds a consumable teleport scroll to Valheim through BepInEx and Jotunn, with admin-synced
 * settings for the trader, recipe, cooldown and timings. Awake binds the config, registers English
 * and Polish text and hooks AddScrollItem and ApplyRecipe to Jotunn events. ApplyRecipe re-applies
 * the config whenever items register, the config syncs or changes, or server detection finishes.
 * RegisterRpcs starts DetectServer, and ServerOffersScroll then gates both the recipe and
 * OnScrollUsed. Using the scroll opens a player list; picking a player sends a request, the target
 * replies with its position and rotation, and ChannelAndTeleport waits, consumes one scroll and
 * teleports behind the target. _busy, _channeling, _pendingTarget and _requestId are shared by the
 * menu, the RPC handlers and the coroutines so that stale replies and timeouts are dropped.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PlayerTeleportScroll
{
    /// <summary>
    /// Jotunn's network check compares only the mod version, at minor strictness, so peers must
    /// match on the major and minor parts of ModVersion.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only patches made under
        /// this id.
        /// </summary>
        public const string ModGuid = "talnovo.playerteleportscroll";
        public const string ModName = "PlayerTeleportScroll";
        public const string ModVersion = "1.0.1";
        /// <summary>
        /// Name of the cloned item prefab; ApplyRecipe finds the recipe by it, and
        /// ChannelAndTeleport finds the scroll in the inventory by its drop prefab name.
        /// </summary>
        public const string PrefabName = "TeleportScroll_KP";

        /// <summary>
        /// Prefab cloned for the scroll; ApplyScrollModel hides its renderers and lights.
        /// </summary>
        private const string BasePrefab = "Thunderstone";

        /// <summary>
        /// Routed RPC names must be identical on every peer; all four are registered in
        /// RegisterRpcs.
        /// </summary>
        private const string RpcRequest = "KP_TPScroll_Request";
        private const string RpcReply = "KP_TPScroll_Reply";
        // serwer odpowiada, czy ma zainstalowany ten mod
        private const string RpcServerPing = "KP_TPScroll_ServerPing";
        /// <summary>
        /// The server sends this back to the pinging client with the same token it received.
        /// </summary>
        private const string RpcServerPong = "KP_TPScroll_ServerPong";

        /// <summary>
        /// Set in Awake; the static helpers LoadIcon and ApplyScrollModel log through it.
        /// </summary>
        internal static Plugin Instance;
        private readonly Harmony _harmony = new Harmony(ModGuid);

        // config
        private ConfigEntry<bool> _cfgCraftable;
        // sklep handlarza

        internal ConfigEntry<bool> CfgSoldByTrader;
        internal ConfigEntry<string> CfgTraders;
        internal ConfigEntry<int> CfgPrice;
        internal ConfigEntry<int> CfgTraderStack;
        internal ConfigEntry<string> CfgRequiredKey;
        private ConfigEntry<string> _cfgRecipe;
        private ConfigEntry<string> _cfgStation;
        private ConfigEntry<int> _cfgStationLevel;
        private ConfigEntry<float> _cfgCooldown;
        private ConfigEntry<float> _cfgChannelTime;
        private ConfigEntry<float> _cfgReplyTimeout;
        private ConfigEntry<bool> _cfgNotifyTarget;
        /// <summary>
        /// Bound with plain Config.Bind instead of Synced, so it is not admin-only and only affects
        /// this machine.
        /// </summary>
        private ConfigEntry<bool> _cfgTestFakePlayer;

        // stan
        private bool _menuOpen;
        /// <summary>
        /// Only the size matters here; OnGUI re-centres x and y every frame.
        /// </summary>
        private Rect _windowRect = new Rect(0, 0, 340, 420);
        private Vector2 _scrollPos;
        private bool _busy;          // w trakcie czytania/oczekiwania na odpowiedź
        private bool _channeling;
        /// <summary>
        /// Routed-RPC user id of the chosen player; RPC_Reply ignores replies from any other
        /// sender. Set to 0 for the test player, which needs no reply.
        /// </summary>
        private long _pendingTarget;
        private string _pendingName;
        /// <summary>
        /// Starts far in the past so the first use is never on cooldown: with a 300 s cooldown,
        /// -100000 + 300 - Time.time is negative.
        /// </summary>
        private float _lastUse = -100000f;
        /// <summary>
        /// Incremented for each request so that ReplyTimeout can tell whether it still belongs to
        /// the newest request.
        /// </summary>
        private int _requestId;
        /// <summary>
        /// True only after a pong answers the current ping token, or when this instance is the
        /// server.
        /// </summary>
        private bool _serverHasMod;
        /// <summary>
        /// Lets OnScrollUsed tell "still checking" apart from "server has no mod".
        /// </summary>
        private bool _serverCheckDone;
        /// <summary>
        /// Incremented for each ping; pongs and timeouts carrying an older token are ignored.
        /// </summary>
        private int _serverPingToken;

        private CustomLocalization _loc;

        /// <summary>
        /// Written by LoadIcon and read by ApplyScrollModel, so AddScrollItem must load the icon
        /// before building the model.
        /// </summary>
        private static Texture2D _scrollTexture;

        #region Inicjalizacja

        /// <summary>
        /// Config must be bound before the Jotunn events fire, because AddScrollItem and
        /// ApplyRecipe read these entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            AddLocalizations();

            // Every Synced entry is admin-only, so on a server these values come from the server's
            // config.
            CfgSoldByTrader = Synced("Trader", "SoldByTrader", true, "Czy handlarz sprzedaje zwój.");
            CfgTraders = Synced("Trader", "Traders", "Haldor",
                "Którzy handlarze sprzedają zwój (nazwy oddzielone przecinkami): Haldor, Hildir, BogWitch.");
            CfgPrice = Synced("Trader", "Price", 150, "Cena w monetach.");
            CfgTraderStack = Synced("Trader", "StackSize", 1, "Ile zwojów dostajesz za jeden zakup.");
            CfgRequiredKey = Synced("Trader", "RequiredGlobalKey", "",
                "Klucz świata wymagany, by zwój był w sklepie (pusto = zawsze). Np. defeated_eikthyr, defeated_gdking, defeated_bonemass.");

            _cfgCraftable = Synced("Recipe", "Craftable", false, "Czy zwój można też craftować.");
            _cfgRecipe = Synced("Recipe", "Requirements", "Coins:50,GreydwarfEye:5,Resin:5",
                "Koszt zwoju: Prefab:ilosc oddzielone przecinkami.");
            _cfgStation = Synced("Recipe", "CraftingStation", "piece_workbench",
                "Stol do craftu (prefab), np. piece_workbench, forge, piece_artisanstation.");
            _cfgStationLevel = Synced("Recipe", "StationLevel", 2, "Wymagany poziom stolu.");
            _cfgCooldown = Synced("General", "CooldownSeconds", 300f, "Czas odnowienia zwoju (sekundy).");
            _cfgChannelTime = Synced("General", "ChannelSeconds", 3f, "Ile sekund trwa czytanie zwoju przed teleportem.");
            _cfgReplyTimeout = Synced("General", "ReplyTimeoutSeconds", 10f, "Ile czekac na odpowiedz od gracza docelowego.");
            _cfgNotifyTarget = Synced("General", "NotifyTarget", true,
                "Pokaz graczowi docelowemu komunikat, ze ktos sie do niego teleportuje.");
            _cfgTestFakePlayer = Config.Bind("General", "TestFakePlayer", false,
                "Tylko na tym komputerze, nie idzie na serwer. Dodaje Testowego gracza, który przenosi 8 m do przodu.");

            // Fires once vanilla prefabs exist, which the Thunderstone clone needs; AddScrollItem
            // unsubscribes itself.
            PrefabManager.OnVanillaPrefabsAvailable += AddScrollItem;
            ItemManager.OnItemsRegistered += ApplyRecipe;
            // After a server sync the recipe must be rebuilt from the synced requirement, station
            // and level values.
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => { ApplyRecipe(); };

            Config.SettingChanged += (sender, args) => { ApplyRecipe(); };

            _harmony.PatchAll();
        }

        /// <summary>
        /// IsAdminOnly marks the entry for Jotunn's config sync, so only admins can change it and
        /// clients receive the server value.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        #endregion

        #region Lokalizacja

        private void AddLocalizations()
        {
            // Kept in _loc so that L can translate through the same localization object.
            _loc = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            _loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                { "item_teleportscroll_kp", "Teleport Scroll" },
                { "item_teleportscroll_kp_desc", "Use it to teleport to a chosen player." },
                { "kp_tps_busy", "You are already reading a scroll..." },
                { "kp_tps_cooldown", "The scroll will be ready in {0} s" },
                { "kp_tps_noteleport", "You are carrying items that cannot be teleported" },
                { "kp_tps_searching", "Looking for {0}..." },
                { "kp_tps_noreply", "{0} is not responding (do they have this mod installed?)" },
                { "kp_tps_channel", "Teleporting to {0} in {1} s..." },
                { "kp_tps_noscroll", "You no longer have the scroll" },
                { "kp_tps_incoming", "{0} is teleporting to you" },
                { "kp_tps_pick", "Choose a player:" },
                { "kp_tps_none", "No other players on the server." },
                { "kp_tps_cancel", "Cancel" },
                { "kp_tps_testname", "Test player" },
                { "kp_tps_noserver", "The server does not have this mod" },
                { "kp_tps_servercheck", "Checking whether the server has this mod..." }
            });

            string polish = "Polish";
            _loc.AddTranslation(ref polish, new Dictionary<string, string>
            {
                { "item_teleportscroll_kp", "Zwój teleportacji" },
                { "item_teleportscroll_kp_desc", "Użyj, aby przenieść się do wybranego gracza." },
                { "kp_tps_busy", "Już czytasz zwój..." },
                { "kp_tps_cooldown", "Zwój będzie gotowy za {0} s" },
                { "kp_tps_noteleport", "Masz przedmioty, których nie można teleportować" },
                { "kp_tps_searching", "Szukam gracza {0}..." },
                { "kp_tps_noreply", "{0} nie odpowiada (czy ma zainstalowany ten mod?)" },
                { "kp_tps_channel", "Teleportacja do {0} za {1} s..." },
                { "kp_tps_noscroll", "Nie masz już zwoju" },
                { "kp_tps_incoming", "{0} teleportuje się do ciebie" },
                { "kp_tps_pick", "Wybierz gracza:" },
                { "kp_tps_none", "Brak innych graczy na serwerze." },
                { "kp_tps_cancel", "Anuluj" },
                { "kp_tps_testname", "Testowy gracz" },
                { "kp_tps_noserver", "Serwer nie ma tego moda" },
                { "kp_tps_servercheck", "Sprawdzam, czy serwer ma ten mod..." }
            });
        }

        /// <summary>
        /// Tokens are looked up through _loc when it exists; if any args are given, string.Format
        /// fills {0} and {1}. For example, L("$kp_tps_cooldown", 42) puts 42 into {0} of the
        /// translated text.
        /// </summary>
        private string L(string token, params object[] args)
        {
            string text = _loc != null ? _loc.TryTranslate(token) : token;
            return args.Length > 0 ? string.Format(text, args) : text;
        }

        #endregion

        #region Przedmiot i receptura

        private void AddScrollItem()
        {
            // Unsubscribing makes the item get added only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddScrollItem;

            // Enabled uses only the config at this point; ApplyRecipe later also requires
            // ServerOffersScroll.
            var itemConfig = new ItemConfig
            {
                Name = "$item_teleportscroll_kp",
                Description = "$item_teleportscroll_kp_desc",
                Amount = 1,
                Enabled = _cfgCraftable.Value,
                CraftingStation = _cfgStation.Value,
                MinStationLevel = _cfgStationLevel.Value
            };

            // On failure LoadIcon returns null and the item keeps the icon inherited from the base
            // prefab.
            var icon = LoadIcon();
            if (icon != null)
                itemConfig.Icon = icon;

            // Each parsed pair becomes a RequirementConfig with per-level amount 0 and recover set
            // to true.
            itemConfig.Requirements = ParseRequirements(_cfgRecipe.Value)
                .Select(r => new RequirementConfig(r.Key, r.Value, 0, true))
                .ToArray();

            var item = new CustomItem(PrefabName, BasePrefab, itemConfig);
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Overrides the base item's stack size, weight and teleport flag on the clone's shared
            // data.
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;

            // Must follow LoadIcon, because the model's top material uses the texture stored in
            // _scrollTexture.
            ApplyScrollModel(item.ItemPrefab);

            ItemManager.Instance.AddItem(item);
            Logger.LogInfo("Zwój teleportacji dodany.");
        }

        /// <summary>
        /// Wgrywa ikonę z zasobów osadzonych w bibliotece.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                // First throws when no embedded resource name ends with "icon.png"; the catch
                // below then logs the error and returns null.
                Assembly self = Assembly.GetExecutingAssembly();
                string resourceName = self.GetManifestResourceNames().First(n => n.EndsWith("icon.png"));
                using (Stream stream = self.GetManifestResourceStream(resourceName))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // PNG's dimensions.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    LoadPng(texture, memoryStream.ToArray());

                    // Ciemne piksele (prawie czarne) stają się przezroczyste.
                    Color32[] pixels = texture.GetPixels32();
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color32 c = pixels[i];
                        // A pixel becomes fully transparent only when all three channels are below
                        // 12: (10, 5, 11) is cleared, while (12, 0, 0) is kept.
                        if (c.r < 12 && c.g < 12 && c.b < 12)
                            pixels[i] = new Color32(0, 0, 0, 0);
                    }
                    texture.SetPixels32(pixels);
                    // Apply uploads the edited pixels to the GPU; without it the sprite would
                    // still show the unedited image.
                    texture.Apply();

                    // Stored for ApplyScrollModel, which textures the top and bottom faces of the
                    // scroll mesh with it.
                    _scrollTexture = texture;
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                Instance.Logger.LogWarning($"Nie udało się wczytać ikony zwoju: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage(Texture2D, byte[], bool) by reflection, so this assembly
        /// needs no compile-time reference to the ImageConversion module.
        /// </summary>
        private static void LoadPng(Texture2D tex, byte[] data)
        {
            // Uses the module if it is already loaded and loads it by name otherwise.
            Assembly conversion = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "UnityEngine.ImageConversionModule");
            if (conversion == null)
                conversion = Assembly.Load("UnityEngine.ImageConversionModule");

            MethodInfo loadImage = conversion.GetType("UnityEngine.ImageConversion").GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == "LoadImage" && m.GetParameters().Length == 3 &&
                            m.GetParameters()[1].ParameterType == typeof(byte[]) &&
                            m.GetParameters()[2].ParameterType == typeof(bool));
            // Passing false for markNonReadable keeps a CPU copy of the pixels, which GetPixels32
            // in LoadIcon needs afterwards.
            loadImage.Invoke(null, new object[] { tex, data, false });
        }

        /// <summary>
        /// Podmienia klon Thunderstone: własny model, bez oryginalnych rendererów i bez światła.
        /// </summary>
        private static void ApplyScrollModel(GameObject prefab)
        {
            // The includeInactive flag also catches renderers and lights on disabled children.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
                light.enabled = false;

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default");
            // Without a shader or texture the original renderers are turned back on, so the scroll
            // shows the base model; its lights stay off.
            if (shader == null || _scrollTexture == null)
            {
                Instance.Logger.LogWarning("Nie udało się podmienić modelu zwoju.");
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = true;
                return;
            }

            // The material order matches the submesh indices: 0 is the icon faces and 1 is the
            // parchment sides.
            Material scrollMaterial = new Material(shader) { mainTexture = _scrollTexture };
            Material parchmentMaterial = new Material(shader) { color = new Color(0.55f, 0.36f, 0.18f, 1f) };

            GameObject model = new GameObject("ScrollModel");
            model.transform.SetParent(prefab.transform, false);
            // Scale 0.42 turns the 1 x 0.07 x 1 box into roughly 0.42 x 0.029 x 0.42, lifted 0.02
            // above the prefab origin.
            model.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            model.transform.localScale = Vector3.one * 0.42f;
            model.AddComponent<MeshFilter>().mesh = CreateScrollMesh();
            MeshRenderer meshRenderer = model.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterials = new[] { scrollMaterial, parchmentMaterial };
            // Shadows are turned off for this flat model.
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Prostopadłościan 1 x 0.07 x 1 z osobnym submeshem dla wierzchu i spodu z ikoną,
        /// boki kryte materiałem pergaminu.
        /// </summary>
        private static Mesh CreateScrollMesh()
        {
            // Uses 24 vertices, four per face, so RecalculateNormals gives each face a flat normal
            // instead of averaging them across the box edges.
            Mesh mesh = new Mesh { name = "ScrollMesh" };

            Vector3[] vertices =
            {
                // submesh 0: góra (ikona)
                new Vector3(-0.5f, 0.07f, -0.5f), new Vector3(0.5f, 0.07f, -0.5f), new Vector3(-0.5f, 0.07f, 0.5f), new Vector3(0.5f, 0.07f, 0.5f),
                // dół
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f),
                // submesh 1: reszta (pergamin)
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0.07f, -0.5f), new Vector3(-0.5f, 0.07f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0.07f, 0.5f), new Vector3(-0.5f, 0.07f, 0.5f),
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(-0.5f, 0.07f, 0.5f), new Vector3(-0.5f, 0.07f, -0.5f),
                new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0.07f, 0.5f), new Vector3(0.5f, 0.07f, -0.5f)
            };

            // The top and bottom faces map the full 0..1 texture so the icon covers them. The side
            // vertices all sample UV (0,0), but their submesh uses the untextured parchment
            // colour.
            Vector2[] uv =
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero
            };

            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.subMeshCount = 2;
            // The top triangles wind clockwise when seen from above, and the bottom ones clockwise
            // when seen from below, so Unity renders each face outward.
            mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1, 4, 5, 6, 5, 7, 6 }, 0);
            mesh.SetTriangles(new[]
            {
                8, 9, 10, 8, 10, 11,
                12, 15, 14, 12, 14, 13,
                16, 17, 18, 16, 18, 19,
                20, 23, 22, 20, 22, 21
            }, 1);
            // Normals are computed only after the triangles are set, because they are derived from
            // them.
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Splits on commas, then on colons; an entry needs exactly one colon and an integer
        /// amount. "Coins:50, Resin, Eye:x" gives only (Coins, 50). An empty string gives an empty
        /// list, and duplicate names stay as separate entries.
        /// </summary>
        private static List<KeyValuePair<string, int>> ParseRequirements(string raw)
        {
            var result = new List<KeyValuePair<string, int>>();
            foreach (var part in raw.Split(','))
            {
                var kv = part.Trim().Split(':');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount))
                    result.Add(new KeyValuePair<string, int>(kv[0].Trim(), amount));
            }
            return result;
        }

        /// <summary>
        /// Stosuje aktualne wartości configu do receptury (działa też przy synchronizacji z serwerem).
        /// </summary>
        private void ApplyRecipe()
        {
            // Returns quietly when ObjectDB or its recipe list does not exist yet; the later
            // events call this again.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null)
                return;

            // The recipe is found through the name of its item's GameObject, which is PrefabName
            // for the clone.
            Recipe recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == PrefabName);
            if (recipe == null)
                return;

            // The recipe is disabled when crafting is off in the config or the server has not been
            // confirmed to run this mod.
            recipe.m_enabled = _cfgCraftable.Value && ServerOffersScroll;

            var requirements = new List<Piece.Requirement>();
            foreach (var req in ParseRequirements(_cfgRecipe.Value))
            {
                GameObject reqPrefab = db.GetItemPrefab(req.Key);
                ItemDrop resItem = reqPrefab != null ? reqPrefab.GetComponent<ItemDrop>() : null;
                // Unknown prefab names are logged and skipped, so a typo drops that one ingredient
                // and keeps the rest.
                if (resItem == null)
                {
                    Logger.LogWarning($"Nieznany przedmiot w recepturze: {req.Key}");
                    continue;
                }

                requirements.Add(new Piece.Requirement { m_resItem = resItem, m_amount = req.Value, m_recover = true });
            }
            recipe.m_resources = requirements.ToArray();

            // An unknown station name keeps the current station, but the minimum level is applied
            // in every case.
            GameObject stationPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_cfgStation.Value) : null;
            CraftingStation station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (station != null)
                recipe.m_craftingStation = station;
            recipe.m_minStationLevel = _cfgStationLevel.Value;
        }

        #endregion

        #region Komunikacja RPC

        /// <summary>
        /// Rejestracja RPC i sprawdzenie, czy serwer ma ten mod.
        /// </summary>
        internal void RegisterRpcs()
        {
            // Handlers are registered before the ping so the pong can be received.
            ZRoutedRpc.instance.Register<string>(RpcRequest, RPC_Request);
            ZRoutedRpc.instance.Register<Vector3, Quaternion>(RpcReply, RPC_Reply);
            ZRoutedRpc.instance.Register<int>(RpcServerPing, RPC_ServerPing);
            ZRoutedRpc.instance.Register<int>(RpcServerPong, RPC_ServerPong);
            // Each call starts a new detection, which resets the server flags.
            StartCoroutine(DetectServer());
        }

        /// <summary>
        /// Zwój działa tylko, gdy jesteśmy serwerem albo serwer odpowiedział, że ma ten mod.
        /// </summary>
        internal bool ServerOffersScroll => (ZNet.instance != null && ZNet.instance.IsServer()) || _serverHasMod;

        /// <summary>
        /// Pyta serwer RPC-iem, czy ma ten mod. Gdy nie ma, receptura zostaje wyłączona.
        /// </summary>
        private IEnumerator DetectServer()
        {
            // The flags are cleared first, so the scroll stays unavailable until this run decides.
            _serverHasMod = false;
            _serverCheckDone = false;

            // A host or dedicated server needs no ping and enables the recipe at once.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                _serverHasMod = true;
                _serverCheckDone = true;
                ApplyRecipe();
                yield break;
            }

            ZNetPeer server = null;
            // Polls up to 50 times at 0.2 s intervals, about 10 seconds in total, for the server
            // peer to exist.
            for (int i = 0; i < 50 && server == null; i++)
            {
                server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null)
                    yield return new WaitForSeconds(0.2f);
            }

            // With no peer found the check ends with _serverHasMod still false, so ApplyRecipe
            // disables the recipe.
            if (server == null)
            {
                _serverCheckDone = true;
                ApplyRecipe();
                yield break;
            }

            // Bumping the token makes pongs from any earlier ping fail the check in
            // RPC_ServerPong.
            int token = ++_serverPingToken;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcServerPing, token);

            yield return new WaitForSeconds(3f);
            // If a newer detection has since bumped the token, this run leaves _serverCheckDone to
            // that newer run. A pong may already have set the flags during the wait.
            if (token == _serverPingToken)
                _serverCheckDone = true;   // brak odpowiedzi = serwer bez moda
            ApplyRecipe();
        }

        private void RPC_ServerPing(long sender, int token)
        {
            // Only the server answers, so a client with the mod never makes another client look
            // like a modded server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcServerPong, token);
        }

        private void RPC_ServerPong(long sender, int token)
        {
            // Only the pong for the current token counts.
            if (token != _serverPingToken)
                return;
            _serverHasMod = true;
            _serverCheckDone = true;
            ApplyRecipe();
        }

        // 2) gracz docelowy odsyła swoją pozycję i rotację - ZRoutedRpc sam przekaże mu sender
        private void RPC_Request(long sender, string requesterName)
        {
            // Runs on the target. With no local player, nothing is sent back and the requester's
            // ReplyTimeout fires.
            Player local = Player.m_localPlayer;
            if (local == null)
                return;

            if (_cfgNotifyTarget.Value)
                local.Message(MessageHud.MessageType.Center, L("$kp_tps_incoming", requesterName));

            Transform t = local.transform;
            // Routed RPCs carry the sender id, so the reply goes straight back to the requester.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, t.position, t.rotation);
        }

        // 3) odpowiedź od celu
        private void RPC_Reply(long sender, Vector3 position, Quaternion rotation)
        {
            // Drops replies that arrive after a timeout, duplicates that arrive during channeling,
            // and answers from players other than the chosen one.
            if (!_busy || _channeling)
                return;
            if (sender != _pendingTarget)
                return;

            StartCoroutine(ChannelAndTeleport(position, rotation));
        }

        #endregion

        #region Menu i teleport

        /// <summary>
        /// Wywoływane, gdy gracz użyje przedmiotu.
        /// </summary>
        internal void OnScrollUsed()
        {
            // Checks run in order: busy, then cooldown, then server support. Only when all of them
            // pass does the menu open.
            if (_busy)
            {
                Msg(L("$kp_tps_busy"));
                return;
            }

            // Example: cooldown 300 and last use at 1000; at time 1100.4 the remaining time is
            // 199.6, shown as 200 by CeilToInt.
            float remaining = _lastUse + _cfgCooldown.Value - Time.time;
            if (remaining > 0f)
            {
                Msg(L("$kp_tps_cooldown", Mathf.CeilToInt(remaining)));
                return;
            }

            if (!ServerOffersScroll)
            {
                // Shows "no mod on server" only when detection has finished, and "still checking"
                // otherwise.
                Msg(L(_serverCheckDone ? "$kp_tps_noserver" : "$kp_tps_servercheck"));
                return;
            }

            OpenMenu();
        }

        private void SelectTarget(ZNet.PlayerInfo target)
        {
            // The menu closes first, so input is unblocked even when the checks below stop the
            // request.
            CloseMenu();

            Player local = Player.m_localPlayer;
            if (local == null)
                return;

            // Rejects the request early if the player carries items that cannot be teleported;
            // ChannelAndTeleport checks again.
            if (!local.IsTeleportable())
            {
                Msg(L("$kp_tps_noteleport"));
                return;
            }

            _busy = true;
            // The UserID in the character's ZDOID is the peer id that the routed RPC and
            // RPC_Reply's sender check use.
            _pendingTarget = target.m_characterID.UserID;
            _pendingName = target.m_name;

            int requestId = ++_requestId;
            ZRoutedRpc.instance.InvokeRoutedRPC(_pendingTarget, RpcRequest, local.GetPlayerName());

            Msg(L("$kp_tps_searching", _pendingName));
            // The timeout gets this request's id, so a timeout left over from an older request
            // does nothing.
            StartCoroutine(ReplyTimeout(requestId));
        }

        /// <summary>
        /// Testowy gracz - samo teleportowanie naprzód, bez sieci. Pokazywany tylko gdy
        /// TestFakePlayer = true.
        /// </summary>
        private void SelectTestTarget()
        {
            CloseMenu();

            Player local = Player.m_localPlayer;
            if (local == null)
                return;

            if (!local.IsTeleportable())
            {
                Msg(L("$kp_tps_noteleport"));
                return;
            }

            _busy = true;
            // Target 0 and a position 8 m in front of the player; no RPC is sent, and the channel
            // starts at once.
            _pendingTarget = 0;
            _pendingName = L("$kp_tps_testname");
            Transform t = local.transform;
            StartCoroutine(ChannelAndTeleport(t.position + t.forward * 8f, t.rotation));
        }

        private IEnumerator ReplyTimeout(int requestId)
        {
            yield return new WaitForSeconds(_cfgReplyTimeout.Value);
            // Acts only if the player is still waiting, channeling has not begun, and no newer
            // request has replaced this one.
            if (_busy && !_channeling && requestId == _requestId)
            {
                _busy = false;
                Msg(L("$kp_tps_noreply", _pendingName));
            }
        }

        private IEnumerator ChannelAndTeleport(Vector3 targetPos, Quaternion targetRot)
        {
            // Setting _channeling first makes RPC_Reply and ReplyTimeout ignore this request from
            // now on.
            _channeling = true;
            // The "0" format rounds the channel time to whole seconds, so 3.4 is shown as "3".
            Msg(L("$kp_tps_channel", _pendingName, _cfgChannelTime.Value.ToString("0")));

            yield return new WaitForSeconds(_cfgChannelTime.Value);

            Player local = Player.m_localPlayer;
            // If the player died or is gone after the wait, the state is cleared without using the
            // scroll.
            if (local == null || local.IsDead())
            {
                ResetState();
                yield break;
            }

            // w trakcie czytania mógł podnieść nieteleportowalny przedmiot
            if (!local.IsTeleportable())
            {
                Msg(L("$kp_tps_noteleport"));
                ResetState();
                yield break;
            }

            // zwój zużywa się dopiero teraz, przy faktycznym teleporcie
            Inventory inventory = local.GetInventory();
            // The first stack whose drop prefab is the scroll loses one item; if none is found,
            // the teleport is cancelled.
            ItemDrop.ItemData scroll = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == PrefabName);
            if (scroll == null)
            {
                Msg(L("$kp_tps_noscroll"));
                ResetState();
                yield break;
            }
            inventory.RemoveOneItem(scroll);

            // stajemy za celem, zwróceni w tę samą stronę co on
            Vector3 dest = targetPos
                + targetRot * Vector3.back * 1.5f
                + Vector3.up * 0.5f;
            // The destination is 1.5 m behind the target along its facing and 0.5 m up. A target
            // at (10, 0, 0) with identity rotation gives (10, 0.5, -1.5), and the player arrives
            // facing the same way.
            local.TeleportTo(dest, targetRot, true);

            // The cooldown starts only after a teleport that went through; cancelled attempts do
            // not start it.
            _lastUse = Time.time;
            ResetState();
        }

        /// <summary>
        /// Only the two flags are cleared; _pendingTarget and _pendingName keep their old values
        /// until the next selection.
        /// </summary>
        private void ResetState()
        {
            _busy = false;
            _channeling = false;
        }

        private void OpenMenu()
        {
            _menuOpen = true;
            // Jotunn's input block keeps the game from reacting to clicks and keys while the list
            // is shown.
            GUIManager.BlockInput(true);
        }

        private void CloseMenu()
        {
            // This guard makes repeated calls harmless, so input is unblocked only once.
            if (!_menuOpen)
                return;
            _menuOpen = false;
            GUIManager.BlockInput(false);
        }

        private void OnGUI()
        {
            if (!_menuOpen)
                return;

            Event e = Event.current;
            // Escape is consumed so the game does not also handle it, and then the menu closes.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                CloseMenu();
                return;
            }

            _windowRect.x = (Screen.width - _windowRect.width) / 2f;
            _windowRect.y = (Screen.height - _windowRect.height) / 2f;
            // The fixed window id keeps IMGUI treating this window as the same one from frame to
            // frame.
            _windowRect = GUI.Window(48151623, _windowRect, DrawWindow, L("$item_teleportscroll_kp"));
        }

        private void DrawWindow(int id)
        {
            Player local = Player.m_localPlayer;
            // With no ZNet the list is empty, so only the test entry or the "no players" label is
            // shown.
            var players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();

            GUILayout.Label(L("$kp_tps_pick"));
            _scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.Height(320));

            bool any = false;

            // Testowy gracz na samym górze listy - tylko gdy TestFakePlayer = true.
            if (_cfgTestFakePlayer.Value)
            {
                any = true;
                if (GUILayout.Button(L("$kp_tps_testname"), GUILayout.Height(32)))
                    SelectTestTarget();
            }

            foreach (var p in players)
            {
                // Entries with no character id are skipped, as is the local player's own entry.
                if (p.m_characterID.IsNone())
                    continue;
                if (local != null && p.m_characterID == local.GetZDOID())
                    continue;

                any = true;
                if (GUILayout.Button(p.m_name, GUILayout.Height(32)))
                {
                    SelectTarget(p);
                    // Stops the loop because SelectTarget has already closed the menu.
                    break;
                }
            }

            // "No players" is shown only when neither the test entry nor any real player was
            // listed.
            if (!any)
                GUILayout.Label(L("$kp_tps_none"));

            GUILayout.EndScrollView();

            if (GUILayout.Button(L("$kp_tps_cancel"), GUILayout.Height(28)))
                CloseMenu();
        }

        private static void Msg(string text)
        {
            // Does nothing when there is no local player to show the message to.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        #endregion
    }
}

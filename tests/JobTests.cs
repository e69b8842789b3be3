/*
 * Drives the plug-in through World and the Frames clock: each test loads the mod from a deleted
 * config and gives Alice a scroll. It then checks the written config, the patches, the item and
 * recipe, trader offers, the reading menu and the teleport handshake with other players. Set binds
 * the same key again and writes the value, so the plug-in's reaction can be asserted right away.
 */
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using PlayerTeleportScroll;
using UnityEngine;
using Xunit;

// Harmony patches and the game's singletons are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private const string Scroll = "TeleportScroll_KP";
    /// <summary>
    /// The constructor deletes this file before each test, so every test starts from the defaults
    /// the plug-in writes.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "talnovo.playerteleportscroll.cfg");

    public JobTests()
    {
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        // Language is process-wide and one test switches to Polish, so it is reset here.
        Localization.instance.SetLanguage("English");
    }

    /// <summary>
    /// Alice on the host, or a client of a server with or without the mod, carrying one scroll.
    /// </summary>
    private static World Start(bool server = true, bool serverHasMod = true)
    {
        World world = World.Load();
        world.Start(server);
        // A client gets a peer named Server as its server; the second argument says whether that
        // peer runs the mod.
        if (!server)
            world.Join("Server", serverHasMod, server: true);
        Give(world, Scroll);
        return world;
    }

    /// <summary>
    /// Bob runs the mod and stands at (10, 0, 20) facing +x.
    /// </summary>
    private static Player JoinBob(World world)
    {
        Player bob = world.Join("Bob", true).m_player;
        bob.transform.position = new Vector3(10f, 0f, 20f);
        // A yaw of 90 turns Bob's forward from +z to +x, which AliceTeleportsBehindBob uses to
        // place Alice at lower x.
        bob.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        return bob;
    }

    private static void Give(World world, string name) => world.Alice.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), 1);

    /// <summary>
    /// Binding an existing section and key returns the live entry, so assigning Value changes the
    /// setting the plug-in reads.
    /// </summary>
    private static void Set<T>(World world, string section, string key, T value) => world.Plugin.Config.Bind(section, key, value, "").Value = value;

    /// <summary>
    /// Clicks the button with this label, if any, over one frame step and returns the lines drawn;
    /// an empty array means no menu is open.
    /// </summary>
    private static string[] Screen(string click = null)
    {
        Frames.Click = click;
        Frames.Run(Frames.Step);
        return Frames.Drawn.ToArray();
    }

    /// <summary>
    /// RemoveOneItem drops an item whose stack reaches zero, so a missing item counts as zero
    /// scrolls.
    /// </summary>
    private static int Scrolls(World world) => world.Carried(Scroll)?.m_stack ?? 0;

    private static Recipe ScrollRecipe() => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == Scroll);

    private static Trader.TradeItem[] ScrollOffers(World world) => world.Haldor.GetAvailableItems().Where(i => i.m_prefab.name == Scroll).ToArray();

    [Fact]
    public void LoadWritesTheConfigReadsItsEditsAndUnloadRemovesThePatches()
    {
        // The methods the plug-in must patch while loaded and unpatch on unload.
        var patched = new[] { AccessTools.Method(typeof(Humanoid), "UseItem"), AccessTools.Method(typeof(Trader), "GetAvailableItems"), AccessTools.Method(typeof(ZNet), "Awake") };
        using (World.Load())
        {
            string[] lines = File.ReadAllLines(ConfigPath);
            Assert.Equal(new[] { "[Trader]", "[Recipe]", "[General]" }, lines.Where(l => l.StartsWith("[")));
            // Fourteen settings over three sections, each with a ## description line and a key =
            // value line.
            Assert.Equal(14, lines.Count(l => l.StartsWith("## ")));
            Assert.Equal(14, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.All(patched, m => Assert.Contains(Plugin.ModGuid, Harmony.GetPatchInfo(m).Owners));
        }
        // A method with no patches left gives null from GetPatchInfo, hence the empty fallback.
        Assert.All(patched, m => Assert.DoesNotContain(Plugin.ModGuid, Harmony.GetPatchInfo(m)?.Owners ?? Enumerable.Empty<string>()));

        // Edits the file the first load wrote, to show that the next load reads the price back
        // from disk.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("Price = 150", "Price = 99"));
        using (World world = Start())
            Assert.Equal(99, ScrollOffers(world).Single().m_price);
    }

    [Fact]
    public void TheScrollIsAThunderstoneCloneWithItsOwnModelAndIcon()
    {
        using (Start())
        {
            GameObject scroll = ObjectDB.instance.GetItemPrefab(Scroll);
            GameObject thunderstone = ObjectDB.instance.GetItemPrefab("Thunderstone");
            ItemDrop.ItemData item = scroll.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal((20, 0.5f, true, "$item_teleportscroll_kp"), (item.m_shared.m_maxStackSize, item.m_shared.m_weight, item.m_shared.m_teleportable, item.m_shared.m_name));
            Assert.Same(scroll, item.m_dropPrefab);
            Assert.Same(scroll, ZNetScene.instance.GetPrefab(Scroll));

            ItemDrop.ItemData.SharedData original = thunderstone.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The Thunderstone must stay unchanged: cloning must not alter its shared data,
            // renderer or light.
            Assert.Equal((1, "$item_thunderstone", 0), (original.m_maxStackSize, original.m_name, original.m_icons.Length));
            Assert.True(thunderstone.GetComponentsInChildren<Renderer>(true).Single().enabled);
            Assert.True(thunderstone.GetComponentsInChildren<Light>(true).Single().enabled);

            // On the scroll, the inherited light and model are switched off and a ScrollModel
            // renderer with two submeshes is added.
            Assert.False(scroll.GetComponentsInChildren<Light>(true).Single().enabled);
            Renderer[] renderers = scroll.GetComponentsInChildren<Renderer>(true);
            Assert.Equal(new[] { ("model", false), ("ScrollModel", true) }, renderers.Select(r => (r.name, r.enabled)));
            Assert.Equal(2, renderers[1].GetComponent<MeshFilter>().mesh.subMeshCount);

            Texture2D icon = item.m_shared.m_icons.Single().texture;
            // The icon's texture is also the new model's first material, so icon and model share
            // one image.
            Assert.Same(icon, renderers[1].sharedMaterials[0].mainTexture);
            Assert.Equal(2, renderers[1].sharedMaterials.Length);
            Color32[] pixels = icon.GetPixels32();
            Assert.Equal(0, pixels[0].a);
            Assert.Equal(new Color32(222, 196, 145, 255), pixels[16 * icon.width + 16]);
        }
    }

    [Fact]
    public void TheRecipeFollowsTheSettings()
    {
        using (World world = Start())
        {
            Recipe recipe = ScrollRecipe();
            // By default crafting is off and costs 50 coins, 5 eyes and 5 resin at a level 2
            // workbench.
            Assert.False(recipe.m_enabled);
            Assert.Equal(new[] { "Coins:50", "GreydwarfEye:5", "Resin:5" }, recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
            Assert.Equal(("piece_workbench", 2), (recipe.m_craftingStation.name, recipe.m_minStationLevel));

            Set(world, "Recipe", "Craftable", true);
            Assert.True(recipe.m_enabled);
        }
    }

    [Fact]
    public void BadRequirementsAreSkippedAndAnUnknownStationIsKept()
    {
        using (World world = Start())
        {
            // 'Coins:x' has a bad amount, 'Nothing' names no known item, 'Bad' and the blank have
            // no colon, and 'GreydwarfEye:1:2' has three parts, so only 'Resin : 2' survives,
            // trimmed.
            Set(world, "Recipe", "Requirements", "Coins:x, Resin : 2,Nothing:3,Bad,,GreydwarfEye:1:2");
            Set(world, "Recipe", "CraftingStation", "forge");
            Set(world, "Recipe", "StationLevel", 4);
            Recipe recipe = ScrollRecipe();
            Assert.Equal(new[] { "Resin:2" }, recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
            // 'forge' matches no station, so the workbench stays while the level becomes 4.
            Assert.Equal(("piece_workbench", 4), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        }
    }

    [Fact]
    public void HaldorSellsTheScroll()
    {
        using (World world = Start())
            Assert.Equal((150, 1), ScrollOffers(world).Select(i => (i.m_price, i.m_stack)).Single());
    }

    [Fact]
    public void TheTraderListFollowsItsRules()
    {
        using (World world = Start())
        {
            Set(world, "Trader", "Price", -5);
            Set(world, "Trader", "StackSize", 0);
            // A negative price is raised to 0 and a stack of 0 to 1.
            Assert.Equal((0, 1), ScrollOffers(world).Select(i => (i.m_price, i.m_stack)).Single());

            // Trader names match ignoring case and blank entries; a list without Haldor removes
            // the offer.
            Set(world, "Trader", "Traders", "Hildir, ,");
            Assert.Empty(ScrollOffers(world));
            Set(world, "Trader", "Traders", "hildir,HALDOR");
            Assert.Single(ScrollOffers(world));

            Set(world, "Trader", "RequiredGlobalKey", "defeated_eikthyr");
            Assert.Empty(ScrollOffers(world));
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.Single(ScrollOffers(world));

            // A scroll already in Haldor's list is not offered twice.
            world.Haldor.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab(Scroll).GetComponent<ItemDrop>() });
            Assert.Single(ScrollOffers(world));

            world.Haldor.m_items.Clear();
            // With the list cleared and SoldByTrader off, the mod adds no offer back.
            Set(world, "Trader", "SoldByTrader", false);
            Assert.Empty(ScrollOffers(world));
        }
    }

    [Fact]
    public void TextsArePolishWhenTheGameIs()
    {
        using (World world = Start())
        {
            Localization.instance.SetLanguage("Polish");
            world.Use(Scroll);
            Assert.Equal(new[] { "== Zwój teleportacji ==", "Wybierz gracza:", "Brak innych graczy na serwerze.", "[Anuluj]" }, Screen());
        }
    }

    [Fact]
    public void AClientOfAModdedServerCanReadTheScroll()
    {
        using (World world = Start(server: false))
        {
            // One second lets the server's answer to the mod check arrive before the read.
            Frames.Run(1f);
            world.Use(Scroll);
            Assert.Contains("Choose a player:", Screen());
            Assert.Single(ScrollOffers(world));
        }
    }

    [Fact]
    public void AServerWithoutTheModIsReported()
    {
        using (World world = Start(server: false, serverHasMod: false))
        {
            // Craftable is set on purpose: without the mod on the server the recipe stays disabled
            // anyway.
            Set(world, "Recipe", "Craftable", true);
            world.Use(Scroll);
            // The first read only starts the check; after 3.5 s with no answer, the second read
            // reports the missing mod.
            Frames.Run(3.5f);
            world.Use(Scroll);
            Assert.Equal(new[] { "Checking whether the server has this mod...", "The server does not have this mod" }, world.Alice.m_messages);
            Assert.Empty(Screen());
            Assert.False(ScrollRecipe().m_enabled);
            Assert.Empty(ScrollOffers(world));
        }
        // With no server peer at all, a read after 9 s still only starts the check, and the report
        // comes on a read 2 s later.
        using (World world = World.Load())
        {
            world.Start(server: false);
            Give(world, Scroll);
            Frames.Run(9f);
            world.Use(Scroll);
            Frames.Run(2f);
            world.Use(Scroll);
            Assert.Equal(new[] { "Checking whether the server has this mod...", "The server does not have this mod" }, world.Alice.m_messages);
        }
    }

    [Fact]
    public void ReadingTheScrollOpensTheMenuAndOtherItemsKeepTheirUse()
    {
        using (World world = Start())
        {
            Give(world, "Resin");
            world.Use("Resin");
            // Other items keep the game's UseItem and open no menu.
            Assert.Equal(new[] { "Used $item_resin" }, world.Alice.m_messages);
            Assert.Empty(Screen());

            world.Use(Scroll);
            Assert.True(GUIManager.InputBlocked);
            Assert.Equal("== Teleport Scroll ==", Screen()[0]);
        }
    }

    [Fact]
    public void ABusyReaderAndTheCooldownAreRefused()
    {
        using (World world = Start())
        {
            // A second scroll, so the third read reaches the cooldown rather than the
            // missing-scroll message.
            JoinBob(world);
            Give(world, Scroll);
            world.Use(Scroll);
            Screen("Bob");
            // Read during the wait before the teleport, so messages[1] is the busy refusal after
            // 'Looking for Bob...'.
            world.Use(Scroll);
            Frames.Run(3.5f);
            world.Use(Scroll);
            Assert.Equal("You are already reading a scroll...", world.Alice.m_messages[1]);
            Assert.Equal("The scroll will be ready in 300 s", world.Alice.m_messages.Last());
        }
    }

    [Fact]
    public void TheMenuListsOtherPlayersAndCloses()
    {
        using (World world = Start(server: false))
        {
            JoinBob(world);
            world.Join("Carl", false);
            // Carl is listed without the mod, while Dana, still loading with no player, is not.
            world.Join("Dana", true, loading: true);
            Frames.Run(1f);
            world.Use(Scroll);
            Assert.Equal(new[] { "== Teleport Scroll ==", "Choose a player:", "[Bob]", "[Carl]", "[Cancel]" }, Screen());
            Screen("Cancel");
            Assert.Empty(Screen());
            Assert.False(GUIManager.InputBlocked);

            world.Use(Scroll);
            // Escape closes the menu, consumes the event and releases input.
            Frames.Escape = true;
            Assert.Empty(Screen());
            Assert.Equal(EventType.Used, UnityEngine.Event.current.type);
            Assert.False(GUIManager.InputBlocked);
        }
    }

    [Fact]
    public void AliceTeleportsBehindBob()
    {
        using (World world = Start())
        {
            Player bob = JoinBob(world);
            world.Use(Scroll);
            Screen("Bob");
            // At 2.9 s, inside the announced 3 s, Alice has not moved; 0.5 s later she has.
            Frames.Run(2.9f);
            Assert.Equal(Vector3.zero, world.Alice.transform.position);
            Frames.Run(0.5f);
            Assert.Equal(new[] { "Looking for Bob...", "Teleporting to Bob in 3 s..." }, world.Alice.m_messages);
            Assert.Equal(new[] { "Alice is teleporting to you" }, bob.m_messages);
            // Bob faces +x at (10, 0, 20), so 1.5 m behind and 0.5 m up gives (8.5, 0.5, 20).
            Assert.True((world.Alice.transform.position - new Vector3(8.5f, 0.5f, 20f)).magnitude < 1e-4f);
            Assert.Equal(bob.transform.rotation, world.Alice.transform.rotation);
            Assert.Equal(0, Scrolls(world));
        }
    }

    /// <summary>
    /// Cases: Carl never answers; a reply sent from Alice's own id instead of Carl's is ignored;
    /// copper ore cannot be teleported; the scroll is gone; or Alice dies during the countdown,
    /// after which no further message comes.
    /// </summary>
    [Theory]
    [InlineData("Carl", "no mod", "Carl is not responding (do they have this mod installed?)")]
    [InlineData("Carl", "stray reply", "Carl is not responding (do they have this mod installed?)")]
    [InlineData("Bob", "CopperOre", "You are carrying items that cannot be teleported")]
    [InlineData("Bob", "no scroll", "You no longer have the scroll")]
    [InlineData("Bob", "dead", "Teleporting to Bob in 3 s...")]
    public void AFailedTeleportUsesNoScroll(string target, string fault, string lastMessage)
    {
        using (World world = Start())
        {
            JoinBob(world);
            world.Join("Carl", false);
            world.Use(Scroll);
            Screen(target);
            Frames.Run(1f);
            if (fault == "stray reply")
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.m_uid, "KP_TPScroll_Reply", new Vector3(1f, 1f, 1f), Quaternion.identity);
            else if (fault == "CopperOre")
                Give(world, fault);
            else if (fault == "no scroll")
                world.Alice.GetInventory().RemoveOneItem(world.Carried(Scroll));
            else if (fault == "dead")
                world.Alice.m_health = 0f;
            Frames.Run(10f);
            Assert.Equal(lastMessage, world.Alice.m_messages.Last());
            Assert.Equal(Vector3.zero, world.Alice.transform.position);
            // Only the case that removes the scroll by hand leaves none; every other failure keeps
            // it.
            Assert.Equal(fault == "no scroll" ? 0 : 1, Scrolls(world));
        }
    }

    [Fact]
    public void TheTestPlayerStandsEightMetresAhead()
    {
        using (World world = Start())
        {
            // The test player stands 8 m ahead of Alice, who faces +z from the origin, at (0, 0,
            // 8); 1.5 m behind it and 0.5 m up gives (0, 0.5, 6.5).
            Set(world, "General", "TestFakePlayer", true);
            world.Use(Scroll);
            Assert.Equal("[Test player]", Screen()[2]);
            Screen("Test player");
            Frames.Run(3.5f);
            Assert.True((world.Alice.transform.position - new Vector3(0f, 0.5f, 6.5f)).magnitude < 1e-4f);
            Assert.Equal(0, Scrolls(world));
        }
    }
}

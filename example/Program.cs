// The start: loads the plug-ins as BepInEx would, then plays a short session as Alice, a client of a
// server that runs the mod, with Bob (runs it too), Carl (does not) and Dana (still loading).
using System;
using System.Linq;
using Example;
using UnityEngine;

// Disposing destroys the objects newest first, so the manager holding Jotunn and the plug-in goes
// last, and its OnDestroy resets Jotunn's managers.
using (World world = World.Load())
{
    Console.WriteLine($"Config: {world.Plugin.Config.ConfigFilePath}");
    // Start wakes ObjectDB, whose patched Awake adds Jotunn's registered items, so the lookup of
    // TeleportScroll_KP below must come after it. Start also sets ZNet.m_openServer to false
    // before ZNet is made. Jotunn's connection patch raises its synchronization event only when a
    // modded server peer joins a game that is not the server.
    world.Start(server: false);
    world.Join("Server", hasMods: true, server: true);
    Player bob = world.Join("Bob", hasMods: true).m_player;
    bob.transform.position = new Vector3(40f, 2f, -15f);
    bob.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
    world.Join("Carl", hasMods: false);
    world.Join("Dana", hasMods: true, loading: true);

    GameObject prefab = ObjectDB.instance.GetItemPrefab("TeleportScroll_KP");
    ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    Console.WriteLine($"Item {prefab.name}: {shared.m_name}, stack {shared.m_maxStackSize}, weight {shared.m_weight}, teleportable {shared.m_teleportable}, icon {shared.m_icons[0].texture.width}x{shared.m_icons[0].texture.height}");

    world.Buy("Resin");
    world.Use("Resin");
    Console.WriteLine("Haldor's list before the server answers: " + string.Join(", ", world.Haldor.GetAvailableItems().Select(i => i.m_prefab.name)));
    // At Frames.Step per frame, 1 s is 10 frames.
    Frames.Run(1f);

    Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab.name);
    Console.WriteLine($"Recipe: enabled {recipe.m_enabled}, {string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"))}, at {recipe.m_craftingStation?.name} level {recipe.m_minStationLevel}");
    foreach (Trader.TradeItem item in world.Haldor.GetAvailableItems())
        Console.WriteLine($"Haldor sells {item.m_prefab.name} x{item.m_stack} for {item.m_price} coins");
    world.Buy("TeleportScroll_KP");
    Console.WriteLine($"Alice carries {world.Carried("TeleportScroll_KP").m_stack} scroll(s)");

    ReadAndPick("Bob");
    Console.WriteLine($"Alice stands at {world.Alice.transform.position} facing {world.Alice.transform.forward}; Bob at {bob.transform.position} facing {bob.transform.forward}");
    // Carried gives null once no scroll is left, hence the ?. and ?? 0.
    Console.WriteLine($"Alice carries {world.Carried("TeleportScroll_KP")?.m_stack ?? 0} scroll(s)");

    Localization.instance.SetLanguage("Polish");
    world.Buy("TeleportScroll_KP");
    world.Use("TeleportScroll_KP");
    Frames.Run(300f);
    // Bind gives back the plug-in's entry if it bound this section and key as a bool. Otherwise it
    // makes a new entry that defaults to false. Setting it to true saves the file and raises
    // SettingChanged.
    world.Plugin.Config.Bind("General", "TestFakePlayer", false, "").Value = true;
    ReadAndPick("Testowy gracz");
    Console.WriteLine($"Alice stands at {world.Alice.transform.position}");

    // Alice reads a scroll, the menu is printed, she picks the target and the reading runs.
    void ReadAndPick(string target)
    {
        world.Use("TeleportScroll_KP");
        // A single frame fills Drawn. The Click set afterwards reaches the next frame's buttons
        // and is cleared at the end of that frame.
        Frames.Run(Frames.Step);
        Console.WriteLine(string.Join(Environment.NewLine, Frames.Drawn));
        Frames.Click = target;
        Frames.Run(4f);
    }
}

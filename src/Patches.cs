/*
 * Three Harmony patches tie the teleport scroll item into the game, all reading shared state from
 * Plugin.Instance. Using the scroll replaces the game's own item use. Trader stock gets the scroll
 * appended when settings allow. ZNet startup registers the plugin's RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace PlayerTeleportScroll
{
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    static class UseItemPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Returning true lets the game's own UseItem run for every other item; the scroll
            // always skips it, but only the local player triggers the plugin.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Plugin.PrefabName) return true;
            if (__instance == Player.m_localPlayer) Plugin.Instance.OnScrollUsed();
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    static class TraderItemsPatch
    {
        static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            var p = Plugin.Instance;
            if (p == null || !p.CfgSoldByTrader.Value || __result == null) return;
            if (!p.ServerOffersScroll) return;

            // Which trader is this? Match its name against the trader keyword list.
            string traderName = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            // Keywords match as case-insensitive substrings, so "trad" matches a trader object
            // named "MyTrader(Clone)"; blank entries from stray commas are dropped.
            bool isTargetTrader = p.CfgTraders.Value.Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Any(a => traderName.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!isTargetTrader) return;

            // Optional required global key.
            string key = p.CfgRequiredKey.Value.Trim();
            // A set key with no ZoneSystem yet also blocks the scroll.
            if (key.Length > 0 && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key))) return;

            // Don't add a duplicate.
            if (__result.Any(t => t.m_prefab != null && t.m_prefab.name == Plugin.PrefabName)) return;

            // A missing prefab or ItemDrop leaves the list unchanged.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(Plugin.PrefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            // Stack is raised to at least 1 and price to at least 0, so a configured stack of 0
            // sells 1.
            __result.Add(new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = Mathf.Max(1, p.CfgTraderStack.Value),
                m_price = Mathf.Max(0, p.CfgPrice.Value),
                m_requiredGlobalKey = ""
            });
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class ZNetAwakePatch
    {
        /// <summary>
        /// Runs after each ZNet Awake, once per network session start.
        /// </summary>
        static void Postfix() { Plugin.Instance.RegisterRpcs(); }
    }
}

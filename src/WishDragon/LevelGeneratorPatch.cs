using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WishDragon
{
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDone))]
    internal static class LevelGeneratorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(LevelGenerator __instance)
        {
            // Every client builds its own altar; it only reads the shared state.
            try
            {
                Altar.Create();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to create the altar: {e}");
            }

            // The host alone changes the run, and only in a real level, not the shop or the lobby.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            // A granted wish ends with the level, so the orbs can be gathered for the next one.
            if (State.DragonState >= 100) State.SetDragonState(0);

            try
            {
                HideOrbs(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to hide star orbs: {e}");
            }
        }

        private static void HideOrbs(LevelGenerator generator)
        {
            int mask = State.OrbMask;
            // Orbs already in the altar are not hidden again, and orbs that failed to register cannot be.
            var missing = new List<int>();
            for (int n = 1; n <= Plugin.OrbCount; n++)
                if ((mask & (1 << (n - 1))) == 0 && Plugin.OrbItems[n - 1] != null) missing.Add(n);

            // Points inside the truck are left out, so an orb is always found out in the level.
            var points = generator.LevelPathPoints.Where(p => p != null && !p.inStartRoom).ToList();

            // MaxPerLevel wins over MinPerLevel, so a maximum of 0 hides none.
            int max = Plugin.MaxOrbs.Value;
            int wanted = UnityEngine.Random.Range(Mathf.Min(Plugin.MinOrbs.Value, max), max + 1);
            int count = Mathf.Min(wanted, Mathf.Min(missing.Count, points.Count));
            for (int i = 0; i < count; i++)
            {
                int n = Take(missing);
                var point = Take(points);
                REPOLib.Modules.Items.SpawnItem(Plugin.OrbItems[n - 1], point.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }

            Plugin.Log.LogInfo($"{count} star orb(s) hidden in this level.");
        }

        private static T Take<T>(List<T> list)
        {
            int i = UnityEngine.Random.Range(0, list.Count);
            T item = list[i];
            list.RemoveAt(i);
            return item;
        }
    }
}

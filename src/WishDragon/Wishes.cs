using System;
using System.Collections.Generic;

namespace WishDragon
{
    internal class Wish
    {
        public string Name;
        public Action<PlayerAvatar> Grant;
    }

    internal static class Wishes
    {
        /// <summary>
        /// Built on each call, so a renamed ability or a changed amount shows at once. Riches come first,
        /// then one wish per ability in AbilityId order.
        /// </summary>
        internal static List<Wish> All()
        {
            int money = Plugin.WishMoney.Value;
            var wishes = new List<Wish>
            {
                // The run's currency counts in thousands.
                new Wish { Name = $"Riches (${money}K)", Grant = _ => SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + money) },
            };
            foreach (AbilityId id in Enum.GetValues(typeof(AbilityId)))
                wishes.Add(new Wish { Name = Abilities.Name(id), Grant = who => Abilities.Grant(id, who) });
            return wishes;
        }

        /// <summary>
        /// Makes wish index for a player. Only the host grants, and only while the dragon is awake, so a
        /// second wish in the same moment finds it gone.
        /// </summary>
        internal static void Grant(int index, PlayerAvatar who)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || State.DragonState != 1) return;
            var wishes = All();
            if (index < 0 || index >= wishes.Count) return;

            wishes[index].Grant(who);
            // The wish uses the orbs up; the next levels hide them again.
            State.SetOrbMask(0);
            State.SetDragonState(100 + index);
            Plugin.Log.LogInfo($"Wish {index + 1} granted: {wishes[index].Name}.");
        }
    }
}

using System;
using HarmonyLib;

namespace WishDragon
{
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSendRPC))]
    internal static class ChatPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, string _message)
        {
            // Every client sees every chat line; only the host acts on it, since it writes the shared state.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || string.IsNullOrWhiteSpace(_message)) return;

            try
            {
                string text = _message.Trim();
                if (State.DragonState == 1)
                {
                    // While the dragon is awake, a number makes that wish for whoever typed it.
                    if (int.TryParse(text, out int number)) Wishes.Grant(number - 1, __instance);
                }
                else if (State.OrbMask == Plugin.FullMask &&
                         string.Equals(text, Plugin.SummonPhrase.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    State.SetDragonState(1);
                    Plugin.Log.LogInfo($"{Plugin.DragonName.Value} summoned by {__instance.playerName}.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Chat command failed: {e}");
            }
        }
    }
}

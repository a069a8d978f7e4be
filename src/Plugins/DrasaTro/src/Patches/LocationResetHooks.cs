using HarmonyLib;

namespace DrasaTro;

/// <summary>
/// Hands each typed chat line to LocationResetPlayer; a line that it takes is not sent as chat.
/// </summary>
[HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
static class ChatInputHook
{
    static bool Prefix(string text) => !LocationResetPlayer.TryConsume(text);
}

/// <summary>
/// When a peer joins, the server sends it the reset rules and a client asks the server for them.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
static class PeerJoinHook
{
    static void Postfix(long uid)
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer()) LocationResetPlayer.SendPolicy(uid);
        else LocationResetPlayer.RequestPolicy();
    }
}

// Plain stand-in for Jotunn (the modding library): a plugin whose Harmony id is com.jotunn.jotunn, with one patch from
// its ModCompatibility class and one from another class, both on ZNet, each logging when it runs.
using BepInEx;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.jotunn.jotunn").PatchAll(typeof(Main).Assembly);
    }
}

namespace Jotunn.Utils
{
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ModCompatibility
    {
        private static void Prefix(ZRpc rpc) => UnityEngine.Debug.Log("[Jotunn] ModCompatibility: checking peer info");
    }
}

namespace Jotunn.Managers
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class NetworkManager
    {
        private static void Postfix(ZNetPeer peer) => UnityEngine.Debug.Log("[Jotunn] NetworkManager: new connection");
    }
}

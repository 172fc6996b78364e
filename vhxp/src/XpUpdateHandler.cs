using UnityEngine;

namespace VhXp
{
    /// <summary>
    /// Runs the API client each frame, toggles the HUD on its key and keeps it current
    /// </summary>
    public class XpUpdateHandler : MonoBehaviour
    {
        public void Initialize()
        {
            // The new object is not kept here. Later calls go through ApiClient.Instance.
            new ApiClient(Plugin.Log);
            Plugin.Log.LogInfo("[vhxp] Update handler initialized");
        }

        private void Update()
        {
            ApiClient.Instance?.Update();

            if (Plugin.XpHudToggleKey.Value.IsDown())
            {
                Plugin.ShowXpHud.Value = !Plugin.ShowXpHud.Value;
                Plugin.Log.LogInfo($"[vhxp] XP HUD {(Plugin.ShowXpHud.Value ? "shown" : "hidden")}");
            }

            // The HUD is torn down whenever there is no local player. While ShowXpHud is off,
            // nothing is called here.
            if (Player.m_localPlayer == null)
                XpHud.Destroy();
            else if (Plugin.ShowXpHud.Value)
                XpHud.Show();
        }
    }
}

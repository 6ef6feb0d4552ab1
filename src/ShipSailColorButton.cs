using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Sail color switching button:
    /// The client only sends an RPC request with the button's color ID; the ship's handler applies the color.
    /// </summary>
    public class ShipSailColorButton : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView shipNView;
        private ShipUpgradeTable table;

        // The button's own color ID, e.g. "White/Blue/Red"
        private string colorId;

        // Hover texts use localization keys
        private string hoverNameKey;
        private string hoverTextKey;

        private bool inited;

        /// <summary>
        /// Initialize the button: Responsible only for binding parameters and not for any resource loading/parsing.
        /// </summary>
        public void Init(ZNetView shipNView, ShipUpgradeTable table, string colorId, string hoverNameKey, string hoverTextKey)
        {
            this.shipNView = shipNView;
            this.table = table;
            // An empty or null ID falls back to "White".
            this.colorId = string.IsNullOrEmpty(colorId) ? "White" : colorId;
            this.hoverNameKey = hoverNameKey;
            this.hoverTextKey = hoverTextKey;
            inited = true;
        }

        // ================================================================
        // Hoverable interface implementation
        // ================================================================
        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            // Before Init runs, both hover texts are blank.
            if (!inited || string.IsNullOrEmpty(hoverNameKey))
                return "";

            return Localization.instance.Localize(hoverNameKey);
        }

        public string GetHoverText()
        {
            if (!inited || string.IsNullOrEmpty(hoverTextKey))
                return "";

            string useKey = Localization.instance.Localize("$KEY_Use");
            if (useKey != "$KEY_Use")
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + hoverTextKey);

            return Localization.instance.Localize("[<color=yellow><b>E</b></color>] " + hoverTextKey);
        }

        // ================================================================
        // Interactable interface implementation
        // ================================================================
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;

            // Not initialized => no response.
            if (!inited || shipNView == null) return false;

            // The ship hasn't finished synchronising, the ZDO is empty, and the button click is ignored.
            if (shipNView.GetZDO() == null) return false;

            // The client only sends the request
            shipNView.InvokeRPC("RPC_SetSailColor_DO", colorId);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}

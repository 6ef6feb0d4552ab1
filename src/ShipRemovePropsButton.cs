/*
 * Gives a ship's remove-props object a hover prompt and a use action. On Awake it finds a
 * ShipRemovePropsController among its parents. The prompt shows either remove or restore, based on
 * the controller's ArePropsRemoved, and a player's plain use press is forwarded to RequestToggle.
 */
#nullable enable
using UnityEngine;

namespace Artisan_Mastery;

public class ShipRemovePropsButton : MonoBehaviour, Hoverable, Interactable
{
    private const string RemoveHoverNameKey = "$ship_galleon_props_remove_hover_name_DO";
    private const string RestoreHoverNameKey = "$ship_galleon_props_restore_hover_name_DO";

    /// <summary>
    /// Awake can leave this null; each method checks it and then shows nothing or rejects the use.
    /// </summary>
    private ShipRemovePropsController controller = null!;

    private void Awake()
    {
        controller = GetComponentInParent<ShipRemovePropsController>();
        if (controller == null)
        {
            DevLog.Warn("[ShipRemoveProps] RemoveProps button could not find controller");
        }
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverName()
    {
        if (controller == null)
        {
            return "";
        }

        // Example: once the props are removed the label switches to the restore key, and it
        // switches back after the next toggle.
        string nameKey = controller.ArePropsRemoved() ? RestoreHoverNameKey : RemoveHoverNameKey;
        return Localization.instance.Localize(nameKey);
    }

    public string GetHoverText()
    {
        if (controller == null)
        {
            return "";
        }

        string nameKey = controller.ArePropsRemoved() ? RestoreHoverNameKey : RemoveHoverNameKey;
        // The name key stays a raw token inside the text; one Localize call resolves both it and
        // $KEY_Use.
        string text = "[<color=yellow><b>$KEY_Use</b></color>] " + nameKey;
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and non-player humanoids are refused, so holding the key does not toggle
        // repeatedly; returning false reports the use as not handled.
        if (hold || user is not Player || controller == null)
        {
            return false;
        }

        controller.RequestToggle();
        return true;
    }

    /// <summary>
    /// Using an item on the button is never handled.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

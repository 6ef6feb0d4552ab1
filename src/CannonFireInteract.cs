/*
 * Lets a player use a cannon: pressing use enters or leaves an aim mode run by
 * CannonAimController, and a shot taken from that mode goes through TryFireFromAim. Root supplies
 * the hover keys, the cannon, aim point and muzzle transforms, ammo lookup and the cooldown
 * length, and CannonName picks which cannon under Root this component stands for. Firing checks a
 * local cooldown, consumes one matching ammo item and then asks Root to fire over the network,
 * where the owner applies its own checks.
 */
using System.Reflection;
using UnityEngine;

namespace Artisan_Mastery;

public class CannonFireInteract : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Shared root for the cannon; when null, hover returns empty text and Interact and
    /// TryFireFromAim do nothing.
    /// </summary>
    public CannonFireRoot Root;
    /// <summary>
    /// Looked up under Root by FindCannonTransform; Root also reads "Left" and "Bot" inside this
    /// name to pick the firing side and the aim limits.
    /// </summary>
    public string CannonName;

    /// <summary>
    /// Time.time before which this component refuses to fire; it only gates the local player, since
    /// the network owner keeps its own per-cannon timer.
    /// </summary>
    private float _nextLocalFireTime;

    public float GetHoverOffset()
    {
        return 0.0f;
    }

    public string GetHoverName()
    {
        if (Root == null)
        {
            return "";
        }

        return Localization.instance.Localize(Root.HoverNameKey);
    }

    public string GetHoverText()
    {
        if (Root == null)
        {
            return "";
        }

        // If localizing "$KEY_Use" returns the key unchanged there is no binding text, so the
        // literal "E" is shown; the chosen key goes inside the string that is localized again
        // below.
        string useKey = Localization.instance.Localize("$KEY_Use") != "$KEY_Use" ? "$KEY_Use" : "E";

        // No hint while this same cannon is being aimed.
        if (CannonAimController.Active && CannonAimController.ActiveInteract == this)
        {
            return "";
        }

        return Localization.instance.Localize(
            "[<color=yellow><b>" + useKey + "</b></color>] " + Root.HoverTextKey);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold presses are ignored; every other path returns true so the press counts as handled
        // even when nothing starts.
        if (hold)
        {
            return false;
        }

        if (Root == null || user == null)
        {
            return true;
        }

        Player player = user as Player;
        if (player == null)
        {
            return true;
        }

        if (string.IsNullOrEmpty(CannonName))
        {
            CannonFireDebug.Log("Aim", "CannonName is empty on interact: " + name);
            return true;
        }

        // Interact toggles: using the cannon already aimed leaves aim mode, while using another
        // cannon ends that one first and then enters aim mode here.
        if (CannonAimController.Active)
        {
            if (CannonAimController.ActiveInteract == this)
            {
                CannonAimController.StopAimMode("Interact same cannon");
                return true;
            }

            CannonAimController.StopAimMode("Interact another cannon");
        }

        Transform cannonTr = Root.FindCannonTransform(CannonName);
        if (!cannonTr)
        {
            CannonFireDebug.Log("Aim", "Cannot enter aim mode. Cannon transform missing: " + CannonName);
            return true;
        }

        // FindAimPoint falls back to the muzzle, so a null here means both are missing; the muzzle
        // is still looked up separately because aim mode is given both.
        Transform aimPoint = Root.FindAimPoint(cannonTr);
        if (!aimPoint)
        {
            CannonFireDebug.Log("Aim", "Cannot enter aim mode. AimPoint and Muzzle missing: " + CannonName);
            return true;
        }

        Transform muzzle = Root.FindMuzzle(cannonTr);
        if (!muzzle)
        {
            CannonFireDebug.Log("Aim", "Cannot enter aim mode. Muzzle missing: " + CannonName);
            return true;
        }

        CannonAimController.StartAimMode(
            this,
            Root,
            player,
            CannonName,
            cannonTr,
            aimPoint,
            muzzle);

        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void TryFireFromAim(Player player, float yawDegrees, float pitchDegrees)
    {
        if (Root == null || player == null)
        {
            return;
        }

        // Checked before any ammo is looked up, so repeated presses during the cooldown do not
        // consume items.
        if (Time.time < _nextLocalFireTime)
        {
            CannonFireDebug.LogThrottled(
                "local_cooldown_" + CannonName,
                "Cooldown",
                "Local cooldown active cannon=" + CannonName + " remaining=" + (_nextLocalFireTime - Time.time).ToString("0.00"),
                0.5f);
            return;
        }

        // Fills Root's profile list if it is empty, so the ammo search below has entries to match.
        Root.EnsureDefaultAmmoProfiles();

        Inventory inv = player.GetInventory();
        if (inv == null)
        {
            return;
        }

        int profileIndex;
        // profileIndex is a position in Root.AmmoProfiles; the owner resolves the same index
        // against its own list.
        ItemDrop.ItemData ammoItem = Root.TryFindBestAmmo(player, inv, out profileIndex);
        if (ammoItem == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            CannonFireDebug.LogThrottled(
                "missing_ammo_" + CannonName,
                "Ammo",
                "Missing ammo cannon=" + CannonName,
                1.0f);
            return;
        }

        inv.RemoveItem(ammoItem, 1);

        // The cooldown has a 0.05 s floor, so CooldownSeconds 0 still gives a 0.05 s gap and 3
        // gives 3 s.
        _nextLocalFireTime = Time.time + Mathf.Max(0.05f, Root.CooldownSeconds);

        long playerId = player.GetPlayerID();

        Root.RequestFire(CannonName, profileIndex, playerId, yawDegrees, pitchDegrees);
    }
}

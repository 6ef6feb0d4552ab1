/*
 * Reports the local player entering or leaving this trigger to a CameraInteriorToggle, passing
 * true on enter and false on exit. Init must run before the first trigger event, because both
 * handlers call the toggle it stores.
 */
using UnityEngine;

namespace Artisan_Mastery;

public class CameraInteriorTrigger : MonoBehaviour
{
    private CameraInteriorToggle _toggle;

    public void Init(CameraInteriorToggle toggle)
    {
        _toggle = toggle;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only local player cares about camera conversion.
        var p = other.GetComponentInParent<Player>();
        if (p != Player.m_localPlayer)
            return;

        _toggle.NotifyInsideChanged(true);
    }

    private void OnTriggerExit(Collider other)
    {
        var p = other.GetComponentInParent<Player>();
        // This uses the same filter as on enter, so other characters leaving the trigger do not
        // clear the inside state.
        if (p != Player.m_localPlayer)
            return;

        _toggle.NotifyInsideChanged(false);
    }
}

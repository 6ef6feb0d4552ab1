#nullable enable
using UnityEngine;

namespace Artisan_Mastery;

/// <summary>
/// Keeps the galleon's "props removed" state in the ship's ZDO and shows or hides the ship's
/// Props child to match it on every machine.
/// </summary>
public class ShipRemovePropsController : MonoBehaviour
{
    private const string ZdoKeyPropsRemoved = "ship_props_removed";
    private const string PropsPath = "Props";
    private const string RpcToggleProps = "RPC_ToggleProps_DO";
    private const string RpcApplyProps = "RPC_ApplyProps_DO";

    private ZNetView? shipNView;

    private void Awake()
    {
        shipNView = GetComponent<ZNetView>();
        if (shipNView == null || shipNView.GetZDO() == null)
        {
            return;
        }

        shipNView.Register(RpcToggleProps, RPC_ToggleProps);
        shipNView.Register(RpcApplyProps, RPC_ApplyProps);
    }

    public bool ArePropsRemoved()
    {
        ZDO? zdo = shipNView != null ? shipNView.GetZDO() : null;
        return zdo != null && zdo.GetBool(ZdoKeyPropsRemoved, false);
    }

    public void ApplyState()
    {
        Transform props = transform.Find(PropsPath);
        if (props == null)
        {
            DevLog.Warn("[ShipRemoveProps] Props not found at " + PropsPath);
            return;
        }

        bool show = !ArePropsRemoved();
        if (props.gameObject.activeSelf != show)
        {
            props.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// The owner flips the flag, so two players pressing at once cannot both write it.
    /// </summary>
    public void RequestToggle()
    {
        if (shipNView == null || shipNView.GetZDO() == null)
        {
            return;
        }

        shipNView.InvokeRPC(RpcToggleProps);
    }

    private void RPC_ToggleProps(long sender)
    {
        if (shipNView == null || !shipNView.IsOwner())
        {
            return;
        }

        shipNView.GetZDO().Set(ZdoKeyPropsRemoved, !ArePropsRemoved());
        shipNView.InvokeRPC(ZNetView.Everybody, RpcApplyProps);
    }

    private void RPC_ApplyProps(long sender)
    {
        ApplyState();
    }
}

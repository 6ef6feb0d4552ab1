/*
 * Clears the navigation mark when its ship is destroyed. It subscribes to the WearNTear destroy
 * event on the same object; on that event it sets the ZDO's navigation_mark_active flag to false
 * and asks NavigationMarkTracker to stop tracking that ship id, clearing persistence.
 */
using UnityEngine;

namespace Artisan_Mastery
{
    public class NavigationMarkShipDestroyWatcher : MonoBehaviour
    {
        private ZNetView _nview;
        private WearNTear _wearNTear;
        /// <summary>
        /// Kept so that OnDestroy removes the same handler that Awake added.
        /// </summary>
        private System.Action _onDestroyedHandler;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _wearNTear = GetComponent<WearNTear>();

            if (_wearNTear != null)
            {
                _onDestroyedHandler = OnShipDestroyed;
                _wearNTear.m_onDestroyed += _onDestroyedHandler;
            }
        }

        private void OnDestroy()
        {
            if (_wearNTear != null && _onDestroyedHandler != null)
                _wearNTear.m_onDestroyed -= _onDestroyedHandler;
        }

        private void OnShipDestroyed()
        {
            if (_nview == null || !_nview.IsValid())
                return;

            ZDO z = null;
            try { z = _nview.GetZDO(); }
            catch { z = null; }

            if (z == null)
                return;

            string shipId = NavigationMarkTracker.GetShipId(z);
            if (string.IsNullOrEmpty(shipId))
                return;

            // Same ZDO key that the upgrade sync postfix sets from the mark upgrade value.
            z.Set("navigation_mark_active", false);
            NavigationMarkTracker.StopTrackingIfShipId(shipId, clearPersistence: true);
        }
    }
}

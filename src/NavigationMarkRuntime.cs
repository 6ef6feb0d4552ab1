/*
 * Forwards each frame's Update to NavigationMarkTracker.Update.
 */
using UnityEngine;

namespace Artisan_Mastery
{
    public class NavigationMarkRuntime : MonoBehaviour
    {
        private void Update()
        {
            NavigationMarkTracker.Update();
        }
    }
}

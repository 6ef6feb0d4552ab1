// Stand-in for the Unity engine's UnityEngine.SceneManagement namespace: the plug-in imports it
// but calls nothing in it, so it holds one empty class for the namespace to exist.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

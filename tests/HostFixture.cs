using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Boots the host once for every test: the plug-in, the main menu, the art the jobs need, then the world.</summary>
    public class HostFixture : IDisposable
    {
        public HostFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "am-tests-" + Guid.NewGuid().ToString("N"));
            Host = Host.Boot(Root);
            Host.StartMainMenu();
            Host.Step(5);
            AssetBundle bundle = ItemManager.PrefabManager.RegisterAssetBundle("artisan_mastery");
            // Each Art.Add* method adds the children that a job looks up, as the art would.
            foreach (MethodInfo add in typeof(Art).GetMethods(BindingFlags.Static | BindingFlags.Public).Where(m => m.Name.StartsWith("Add")))
                add.Invoke(null, new object[] { bundle });
            Host.StartWorld();
            Host.Step(5);
        }

        public string Root { get; }
        public Host Host { get; }

        public string ConfigPath => Path.Combine(BepInEx.Paths.ConfigPath, "Solrirex.Artisan_Mastery.cfg");

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    /// <summary>The children the art gives the loaded prefabs; each job's tests add theirs in an Add* method.</summary>
    public static partial class Art
    {
        public static GameObject Child(GameObject parent, string path)
        {
            Transform current = parent.transform;
            foreach (string name in path.Split('/'))
            {
                Transform next = current.Find(name);
                if (next == null)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(current, false);
                }
                current = next;
            }
            return current.gameObject;
        }

        /// <summary>The component on the object, added if it is not there yet.</summary>
        public static T Ensure<T>(GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}

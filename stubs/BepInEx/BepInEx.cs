// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, the loader's
// paths, the chainloader's plug-in list and the main-thread dispatcher.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the string it was given; BepInEx's attribute parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");

        /// <summary>Called by the host before any plug-in starts: BepInEx lives under this folder.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    /// <summary>Queues calls from other threads; they run at the start of the next frame step.</summary>
    public static class ThreadingHelper
    {
        private static readonly ConcurrentQueue<Action> s_queue = new();

        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameInvoker();

        internal static void RunQueued()
        {
            while (s_queue.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e.ToString());
                }
            }
        }

        private sealed class FrameInvoker : ISynchronizeInvoke
        {
            /// <summary>
            /// This is true even on the main thread, so every call is queued for the next frame
            /// step; BepInEx's helper answers true only off the main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var result = new QueuedCall();
                s_queue.Enqueue(() =>
                {
                    result.Value = method.DynamicInvoke(args);
                    result.Complete();
                });
                return result;
            }

            public object EndInvoke(IAsyncResult result)
            {
                result.AsyncWaitHandle.WaitOne();
                return ((QueuedCall)result).Value;
            }

            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
        }

        private sealed class QueuedCall : IAsyncResult
        {
            private readonly System.Threading.ManualResetEvent m_done = new(false);

            public object Value { get; set; }
            public object AsyncState => null;
            public System.Threading.WaitHandle AsyncWaitHandle => m_done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted { get; private set; }

            public void Complete()
            {
                IsCompleted = true;
                m_done.Set();
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Sets up the loader's log listeners and the Unity log source, as the real loader does at start.</summary>
        public static void Initialize()
        {
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
            _ = new UnityLogSource();
        }
    }
}

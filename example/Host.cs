// The host's part: plays the mod loader and the game. It puts BepInEx under a folder, loads the
// plug-in and starts it, creates the game's managers in the game's order with the game content the
// plug-in's recipes name, spawns the local player, and steps frames. Like the game's runtime, it
// keeps the file watchers the plug-in starts alive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    public class Host
    {
        /// <summary>The game's own items that the plug-in's recipes name.</summary>
        public static readonly string[] GameItems =
        {
            "AskHide", "Barley", "BarrelRings", "BlackCore", "BlackMarble", "BlackMetal", "Blackwood", "Bronze", "BronzeNails",
            "CeramicPlate", "Chain", "CharcoalResin", "Coal", "Copper", "Crystal", "Dandelion", "DeerHide", "ElderBark", "Feathers",
            "FineWood", "FlametalNew", "Flint", "FreezeGland", "Grausten", "GreydwarfEye", "Guck", "Iron", "IronNails", "JuteBlue",
            "JuteRed", "Lantern", "LeatherScraps", "LinenThread", "LoxPelt", "MeadPoisonResist", "MushroomYellow", "Ooze", "RawMeat",
            "Resin", "RoundLog", "Ruby", "Sap", "ScaleHide", "Silver", "SilverNecklace", "Stone", "SurtlingCore", "Tar", "Thistle",
            "TrollHide", "TrophyLeech", "TrophySerpent", "Wisp", "WolfPelt", "Wood", "YggdrasilWood",
        };

        private GameObject[] m_gameContent;

        /// <summary>
        /// Started file watchers. The game's Mono runtime keeps a started watcher alive; .NET lets one
        /// that nothing references be collected, so the host holds them as the game's runtime would.
        /// </summary>
        private static readonly HashSet<FileSystemWatcher> s_watchers = new();

        [HarmonyPatch(typeof(FileSystemWatcher), nameof(FileSystemWatcher.EnableRaisingEvents), MethodType.Setter)]
        private static class KeepStartedWatchers
        {
            private static void Postfix(FileSystemWatcher __instance, bool value)
            {
                if (value) s_watchers.Add(__instance);
                else s_watchers.Remove(__instance);
            }
        }

        public string Root { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public GameObject PluginObject { get; private set; }
        public Player Player { get; private set; }

        /// <summary>Steps one frame of the given length.</summary>
        public void Step(float dt = 0.02f) => Runtime.Step(dt);

        public void Step(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Runtime.Step(dt);
        }

        /// <summary>Sets up BepInEx under the folder and starts every plug-in of the plug-in assembly.</summary>
        public static Host Boot(string root)
        {
            var host = new Host { Root = Path.GetFullPath(root) };
            Paths.SetGameRoot(host.Root);
            PlayerPrefs.FilePath = Path.Combine(host.Root, "prefs.txt");
            new Harmony("example.host").CreateClassProcessor(typeof(KeepStartedWatchers)).Patch();
            Chainloader.Initialize();

            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Artisan_Mastery.dll"));
            Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            host.PluginObject = new GameObject("BepInEx_Manager");
            host.Plugin = (BaseUnityPlugin)host.PluginObject.AddComponent(pluginType);
            info.Instance = host.Plugin;
            return host;
        }

        /// <summary>The main menu: the start screen, the popup window, the audio manager and the object database.</summary>
        public void StartMainMenu()
        {
            var content = new GameObject("GameContent");
            content.SetActive(false);
            m_gameContent = CreateGameContent(content.transform);
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
            AudioMan audio = new GameObject("AudioMan").AddComponent<AudioMan>();
            audio.m_masterMixer = new AudioMixer { name = "MasterMixer" };
            foreach (string group in new[] { "Master", "SFX", "Music", "GUI", "Ambient" })
                audio.m_masterMixer.Groups.Add(new AudioMixerGroup { name = group, audioMixer = audio.m_masterMixer });
            CreateObjectDB();
        }

        /// <summary>The world: the game's managers, its content, then the local player.</summary>
        public void StartWorld()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            GameObject scene = NewInactive("_NetScene");
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(m_gameContent);
            scene.SetActive(true);
            UnityEngine.Object.Destroy(ObjectDB.instance.gameObject);
            CreateObjectDB();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Console").AddComponent<global::Console>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("EnvMan").AddComponent<EnvMan>();
            WorldGenerator.instance = new WorldGenerator();
            new GameObject("WaterVolume").AddComponent<WaterVolume>();
            SpawnPlayer();
        }

        private static GameObject NewInactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        private void CreateObjectDB()
        {
            GameObject go = NewInactive("ObjectDB");
            go.AddComponent<ObjectDB>().m_items.AddRange(m_gameContent.Where(p => p.GetComponent<ItemDrop>() != null));
            go.SetActive(true);
        }

        /// <summary>The game's data that the plug-in names: items, the hammer, the workbench, creatures and the trader.</summary>
        private static GameObject[] CreateGameContent(Transform holder)
        {
            var prefabs = GameItems.Select(name => Item(holder, name)).ToList();
            GameObject hammer = Item(holder, "Hammer");
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
            prefabs.Add(hammer);
            GameObject workbench = Prefab(holder, "piece_workbench");
            workbench.AddComponent<Piece>();
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            prefabs.Add(workbench);
            foreach (string creature in new[] { "Serpent", "gd_king" })
            {
                GameObject go = Prefab(holder, creature);
                go.AddComponent<Character>();
                go.AddComponent<CharacterDrop>();
                prefabs.Add(go);
            }
            GameObject haldor = Prefab(holder, "Haldor");
            haldor.AddComponent<Trader>();
            prefabs.Add(haldor);
            return prefabs.ToArray();
        }

        private static GameObject Prefab(Transform holder, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            go.AddComponent<ZNetView>();
            return go;
        }

        private static GameObject Item(Transform holder, string name)
        {
            GameObject go = Prefab(holder, name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        public Player SpawnPlayer()
        {
            GameObject go = NewInactive("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<Collider>();
            Player = go.AddComponent<Player>();
            go.AddComponent<PlayerController>();
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Player.m_eye = eye.transform;
            go.SetActive(true);
            Player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), "Host");
            Player.OnSpawned();
            return Player;
        }

        /// <summary>Runs a line typed at the game's console.</summary>
        public void RunCommand(string line) => global::Console.instance.TryRunCommand(line);

        /// <summary>Quits: destroying the plug-in saves its config.</summary>
        public void Shutdown() => UnityEngine.Object.Destroy(PluginObject);
    }
}

/*
 * Harmony patches that give one ship prefab a talking parrot and an announcer. When the parrot's
 * RandomSpeak fires, the prefix replaces the vanilla line. The ship owner walks a shuffled token
 * cycle stored on the ship ZDO, rebuilt whenever the installed-upgrade bitmask changes. Other
 * clients pick lines locally from the same upgrade-derived pool plus six general lines. The
 * announcer on that ship never speaks at random; it speaks only through an RPC that the owner
 * broadcasts after patched upgrade-table methods install an upgrade or change the sail colour, and
 * the toggles flip static flags and show or hide the parrot on the prefab and on spawned ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The class-level attribute lets each hook method below and each nested patch class declare its
/// own target.
/// </summary>
[HarmonyPatch]
public static class RandomSpeakShip
{
    // Если включено — будет спамить ТОЛЬКО в тестовом сборе [S]
    private static class DevLog
    {
        // Общий выключатель диагностики (если false — 100% тишина)
        public const bool Enabled = false;

        // Узкие флаги по подсистемам (чтобы можно было включать выборочно)
        public const bool Announcer = false; // оставляем ЭТО в игре, но лог не нужен
        /// <summary>
        /// Because Enabled is a const false, every logging helper below returns at its first check,
        /// so no diagnostic text reaches the Unity log; turning Enabled on is not enough by itself,
        /// since the matching subsystem flag must also be true.
        /// </summary>
        public const bool Parrot    = false;
        public const bool Upgrades  = false;
        public const bool Startup   = false;
        public const bool Cycle     = false;
    }

    private const string LogPrefix = "[RandomSpeakShip]";

    /// <summary>
    /// DLog and DLogW are gated on the Parrot flag, the same one DLogP uses, so toggle messages and
    /// path warnings appear only when parrot logging is on.
    /// </summary>
    private static void DLog(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Parrot) return;
        Debug.Log(LogPrefix + " " + msg);
    }

    private static void DLogW(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Parrot) return;
        Debug.LogWarning(LogPrefix + " " + msg);
    }

    private static void DLogA(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Announcer) return;
        Debug.Log(LogPrefix + " [ANNOUNCER] " + msg);
    }

    private static void DLogP(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Parrot) return;
        Debug.Log(LogPrefix + " [PARROT] " + msg);
    }

    private static void DLogU(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Upgrades) return;
        Debug.Log(LogPrefix + " [UPGRADE] " + msg);
    }

    private static void DLogS(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Startup) return;
        Debug.Log(LogPrefix + " [STARTUP] " + msg);
    }

    private static void DLogC(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Cycle) return;
        Debug.Log(LogPrefix + " [CYCLE] " + msg);
    }

    /// <summary>
    /// Every hook compares Utils.GetPrefabName of the ship's ZNetView to this name with ordinal
    /// comparison, so only this exact prefab is affected; the two paths are relative to that ship
    /// root and are matched against GetRelativePath output and Transform.Find.
    /// </summary>
    private const string ShipParentPrefabName = "ShipGalleon_DO";
    private const string ParrotPath = "Interactive/UpgradeTable/Parrot";
    private const string AnnouncerPath = "Interactive/UpgradeTable/Announcer";

    // ---------------------------------------------------------------------
    // Runtime config
    // ---------------------------------------------------------------------
    
    private static bool _parrotEnabled = true;
    /// <summary>
    /// Both flags are process-wide statics, not networked, so each client applies its own values.
    /// The announcer flag is checked before broadcasting and again in the RPC handler, so a client
    /// with it off neither sends nor shows announcements.
    /// </summary>
    private static bool _announcerEnabled = true;

    // Remember last seen upgrade mask per ship (client pool refresh)
    private static readonly Dictionary<ZDOID, int> _lastSeenMaskByShip = new Dictionary<ZDOID, int>();

    // RPC: broadcast announcer line to everybody (only when enabled)
    private const string RpcAnnounce = "RPC_Announce_DO";

    // ------------------
    // ZDO keys
    // ------------------
    private const string ZdoParrotInitializedKey = "parrot_initialized";
    /// <summary>
    /// Keys on the ship ZDO, written only on the owner path: an initialized flag, the
    /// comma-separated token cycle, the index of the next token to speak, and the upgrade mask the
    /// cycle was built from.
    /// </summary>
    private const string ZdoParrotCycleKey = "parrot_cycle";
    private const string ZdoParrotCycleIndexKey = "parrot_cycle_index";
    private const string ZdoParrotUpgradeMaskKey = "parrot_upgrade_mask";

    // ------------------
    // Upgrade bits (порядок как просил)
    // ------------------
    private enum UpgradeBit
    {
        /// <summary>
        /// Values are bit positions, not indexes into UpgradeDefs; ComputeUpgradeMask shifts 1 by
        /// each value, so Lantern contributes 1, Bell 8 and Repair 32768, and all sixteen bits fit
        /// in an int.
        /// </summary>
        Lantern  = 0,  // upgrade_lantern
        Cannon   = 1,  // upgrade_cannon
        Nest     = 2,  // upgrade_nest
        Bell     = 3,  // upgrade_bell
        Brazier  = 4,  // upgrade_brazier
        Hull     = 5,  // upgrade_hull
        Sail     = 6,  // upgrade_sail
        Barrel   = 7,  // upgrade_barrel
        Anvil    = 8,  // upgrade_anvil
        Mark     = 9,  // upgrade_mark
        Anchor   = 10, // upgrade_anchor
        Seating  = 11, // upgrade_seating
        Quarters = 12, // upgrade_quarters
        Boarding = 13, // upgrade_boarding
        Mist     = 14, // upgrade_mist
        Repair   = 15  // upgrade_repair
    }

    // ------------------
    // Upgrade -> ZDO key
    // ------------------
    private const string UpgradeLantern = "upgrade_lantern";
    /// <summary>
    /// Boolean ZDO keys read for each upgrade; the install patch compares its incoming zdoKey
    /// against these with ordinal, case-sensitive equality, so an unmatched key yields no
    /// announcement.
    /// </summary>
    private const string UpgradeCannon  = "upgrade_cannon";
    private const string UpgradeNest    = "upgrade_nest";
    private const string UpgradeBell    = "upgrade_bell";
    private const string UpgradeBrazier = "upgrade_brazier";
    private const string UpgradeHull    = "upgrade_hull";
    private const string UpgradeSail    = "upgrade_sail";
    private const string UpgradeBarrel  = "upgrade_barrel";
    private const string UpgradeAnvil   = "upgrade_anvil";
    private const string UpgradeMark    = "upgrade_mark";
    private const string UpgradeAnchor  = "upgrade_anchor";
    private const string UpgradeSeating = "upgrade_seating";
    private const string UpgradeQuarters= "upgrade_quarters";
    private const string UpgradeBoarding= "upgrade_boarding";
    private const string UpgradeMist    = "upgrade_mist";
    private const string UpgradeRepair  = "upgrade_repair";

    // Texts per upgrade (one text per installed upgrade, no overload)
    private sealed class WeightedText
    {
        /// <summary>
        /// Weights feed PickWeighted and BuildNewCycle, and both clamp them to at least 0.0001, so
        /// a zero or negative weight still leaves the text selectable with a tiny chance.
        /// </summary>
        public readonly string text;
        public readonly float weight;
        public WeightedText(string text, float weight)
        {
            this.text = text;
            this.weight = weight;
        }
    }

    /// <summary>
    /// One table row per upgrade: the bit for the mask, the ZDO bool key, the parrot lines added to
    /// the pool while it is installed, and the localization key broadcast when it becomes
    /// installed. In every row shown, the single parrot line and the announcer key are the same
    /// string.
    /// </summary>
    private struct UpgradeDef
    {
        public UpgradeBit bit;
        public string zdoBoolKey;
        public List<WeightedText> lines;

        // Key for announcer "installed" line
        public string announcerInstalledLineKey;
    }
    

    /// <summary>
    /// The six general lines are always in the parrot pool. In a cycle they are encoded as tokens
    /// 100 to 105, so they stay apart from upgrade tokens while fewer than 100 upgrade lines are
    /// installed.
    /// </summary>
    private static readonly WeightedText[] GeneralTexts = new WeightedText[]
    {
        new WeightedText("$parrot_general_text_1_DO", 1f),
        new WeightedText("$parrot_general_text_2_DO", 1f),
        new WeightedText("$parrot_general_text_3_DO", 1f),
        new WeightedText("$parrot_general_text_4_DO", 1f),
        new WeightedText("$parrot_general_text_5_DO", 1f),
        new WeightedText("$parrot_general_text_6_DO", 1f),
    };

    /// <summary>
    /// Row order fixes the order of BuildLocalTexts, and cycle tokens 0..N-1 are indexes into that
    /// list, so reordering rows changes which text a stored token resolves to.
    /// </summary>
    private static readonly UpgradeDef[] UpgradeDefs = new UpgradeDef[]
    {
        new UpgradeDef
        {
            bit = UpgradeBit.Lantern,
            zdoBoolKey = UpgradeLantern,
            announcerInstalledLineKey = "$parrot_upgrade_lantern_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_lantern_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Cannon,
            zdoBoolKey = UpgradeCannon,
            announcerInstalledLineKey = "$parrot_upgrade_cannon_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_cannon_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Nest,
            zdoBoolKey = UpgradeNest,
            announcerInstalledLineKey = "$parrot_upgrade_nest_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_nest_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Bell,
            zdoBoolKey = UpgradeBell,
            announcerInstalledLineKey = "$parrot_upgrade_bell_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_bell_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Brazier,
            zdoBoolKey = UpgradeBrazier,
            announcerInstalledLineKey = "$parrot_upgrade_brazier_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_brazier_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Hull,
            zdoBoolKey = UpgradeHull,
            announcerInstalledLineKey = "$parrot_upgrade_hull_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_hull_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Sail,
            zdoBoolKey = UpgradeSail,
            announcerInstalledLineKey = "$parrot_upgrade_sail_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_sail_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Barrel,
            zdoBoolKey = UpgradeBarrel,
            announcerInstalledLineKey = "$parrot_upgrade_barrel_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_barrel_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Anvil,
            zdoBoolKey = UpgradeAnvil,
            announcerInstalledLineKey = "$parrot_upgrade_anvil_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_anvil_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Mark,
            zdoBoolKey = UpgradeMark,
            announcerInstalledLineKey = "$parrot_upgrade_mark_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_mark_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Anchor,
            zdoBoolKey = UpgradeAnchor,
            announcerInstalledLineKey = "$parrot_upgrade_anchor_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_anchor_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Seating,
            zdoBoolKey = UpgradeSeating,
            announcerInstalledLineKey = "$parrot_upgrade_seating_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_seating_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Quarters,
            zdoBoolKey = UpgradeQuarters,
            announcerInstalledLineKey = "$parrot_upgrade_quarters_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_quarters_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Boarding,
            zdoBoolKey = UpgradeBoarding,
            announcerInstalledLineKey = "$parrot_upgrade_boarding_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_boarding_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Mist,
            zdoBoolKey = UpgradeMist,
            announcerInstalledLineKey = "$parrot_upgrade_mist_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_mist_installed_text_DO", 1f),
            }
        },
        new UpgradeDef
        {
            bit = UpgradeBit.Repair,
            zdoBoolKey = UpgradeRepair,
            announcerInstalledLineKey = "$parrot_upgrade_repair_installed_text_DO",
            lines = new List<WeightedText>
            {
                new WeightedText("$parrot_upgrade_repair_installed_text_DO", 1f),
            }
        },
    };

    // ---------------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------------
    
    public static void SetParrotEnabled(bool enabled)
    {
        // The flag is set first because both apply methods read _parrotEnabled instead of taking a
        // parameter.
        _parrotEnabled = enabled;
        DLog($"ParrotEnabled -> {enabled}");

        // Применяем изменение к уже заспавненным кораблям
        ApplyParrotEnabledToAllShipsInScene();

        // И к префабу (на будущее, чтобы новые корабли спавнились с нужным состоянием)
        ApplyParrotEnabledToShipPrefab();
    }

    /// <summary>
    /// Only the flag changes; nothing is re-sent or hidden, so it takes effect at the next
    /// broadcast or received RPC.
    /// </summary>
    public static void SetAnnouncerEnabled(bool enabled)
    {
        _announcerEnabled = enabled;
        DLog($"AnnouncerEnabled -> {enabled}");
    }

    /// <summary>
    /// Always returns false, and the Speak prefix returns this value, so when any gate fails the
    /// vanilla Speak is skipped too and the parrot stays silent for that tick.
    /// </summary>
    private static bool PFail(RandomSpeak rs, string reason, ZNetView shipZnv = null, ZDO shipZdo = null)
    {
        return false;
    }

    // ---------------------------------------------------------------------
    // Hooks
    // ---------------------------------------------------------------------
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static void ZNetScene_Awake_Postfix()
    {
        // На старте включение/выключение попугая должно отработать сразу,
        // чтобы на кораблях, которые загрузятся из сейва, попугай уже был скрыт/показан.
        // (Это НЕ спам, просто одна попытка поправить префаб.)
        ApplyParrotEnabledToShipPrefab();
    }

    /// <summary>
    /// Runs for every Ship, so the first checks narrow it to valid views of the target prefab.
    /// Registering here puts the RPC handler on each client's instance before the owner broadcasts.
    /// Exceptions are logged and swallowed so one ship cannot break Ship.Awake.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Ship), "Awake")]
    static void Ship_Awake_Postfix(Ship __instance)
    {
        try
        {
            if (__instance == null) return;

            var znv = __instance.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return;

            string prefab = Utils.GetPrefabName(znv.gameObject);
            if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;

            // Гарантируем, что RPC зарегистрирован даже если объявитель срабатывает до ZNetView.Awake
            EnsureAnnounceRpcRegistered(znv);

            DLogS($"Ship.Awake registered RPC on {prefab} owner={znv.IsOwner()} id={(znv.GetZDO()!=null ? znv.GetZDO().m_uid.ToString() : "<nozdo>")}");
        }
        catch (Exception e)
        {
            Debug.LogError($"{LogPrefix} Ship.Awake postfix exception: {e}");
        }
    }

    /// <summary>
    /// Harmony prefix: true lets the original RandomSpeak.Speak run, false skips it. Speakers
    /// outside a ship, speakers on other prefabs and the parrot while disabled fall through to
    /// vanilla; the announcer is always skipped, and the enabled parrot is handled entirely here.
    /// </summary>
    [HarmonyPatch(typeof(RandomSpeak), "Speak")]
    [HarmonyPrefix]
    private static bool RandomSpeak_Speak_Prefix(RandomSpeak __instance)
    {
        try
        {
            if (__instance == null) return true;

            // Invoke scheduling for my logic (keep vanilla behavior)
            if (!__instance.IsInvoking())
            {
                // If nothing is scheduled on this component, Speak is set to repeat every
                // m_interval seconds after a random first delay between 0 and m_interval; with an
                // interval of 10, the first call lands somewhere in the first 10 seconds and then
                // every 10.
                __instance.InvokeRepeating("Speak", UnityEngine.Random.Range(0f, __instance.m_interval), __instance.m_interval);
                DLogS($"InvokeRepeating ensured on '{__instance.name}' interval={__instance.m_interval:0.00}");
            }

            // GetComponentInParent also checks this object itself and returns the nearest ZNetView
            // up the hierarchy, which decides which ship the speaker belongs to.
            ZNetView shipZnv = __instance.GetComponentInParent<ZNetView>();
            if (shipZnv == null || !shipZnv.IsValid()) return true;

            string prefab = Utils.GetPrefabName(shipZnv.gameObject);
            if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return true;

            // The path from the ship root decides the role. It is compared exactly against
            // AnnouncerPath and ParrotPath, so renaming or reparenting either object in the prefab
            // turns it back into a vanilla speaker.
            string rel = GetRelativePath(shipZnv.transform, __instance.transform);

            if (string.Equals(rel, AnnouncerPath, StringComparison.Ordinal))
            {
                // Random chatter from the announcer is always blocked here; its lines come only
                // from RPC_Announce.
                return false;
            }

            if (!string.Equals(rel, ParrotPath, StringComparison.Ordinal)) return true;
            // Past this check, the RandomSpeak fields are tested in turn: a random roll against
            // m_chance, a local player within m_triggerDistance, the item-stand requirement and
            // the time-of-day window. Each failure returns PFail's false, so vanilla does not
            // speak either.
            if (!_parrotEnabled) return true;

            // gating
            if (UnityEngine.Random.value > __instance.m_chance)
                return PFail(__instance, "roll>chance", shipZnv, shipZnv.GetZDO());

            if (Player.m_localPlayer == null)
                return PFail(__instance, "no local player", shipZnv, shipZnv.GetZDO());

            // Distance is measured to this client's own player; with m_triggerDistance 20, a
            // player 25 units away hears nothing.
            float dist = Vector3.Distance(__instance.transform.position, Player.m_localPlayer.transform.position);
            if (dist > __instance.m_triggerDistance)
                return PFail(__instance, "too far", shipZnv, shipZnv.GetZDO());

            if (__instance.m_onlyOnItemStand && __instance.gameObject.GetComponentInParent<ItemStand>() == null)
                return PFail(__instance, "onlyOnItemStand but no ItemStand", shipZnv, shipZnv.GetZDO());

            float day = EnvMan.instance.GetDayFraction();
            if (!IsTimeAllowed(__instance, day))
                return PFail(__instance, $"tod blocked dayFraction={day:0.000}", shipZnv, shipZnv.GetZDO());

            ZDO shipZdo = shipZnv.GetZDO();
            if (shipZdo == null) return PFail(__instance, "ship zdo null", shipZnv, null);

            // Owner and non-owner choose differently. The owner writes the ship ZDO and advances
            // the shared cycle, while other clients only read the upgrade bools and pick at random
            // locally.
            string chosenText = "";
            bool isOwner = shipZnv.IsOwner();

            bool changed = false;

            // On the owner the state is synced first, so a changed mask rebuilds the cycle before
            // the next token is read; the returned flag is only logged.
            if (isOwner)
            {
                changed = UpdateParrotStateAndCycle(shipZdo);
                chosenText = GetNextFromCycle(shipZdo);
                if (string.IsNullOrEmpty(chosenText)) return PFail(__instance, "chosenText empty (owner)", shipZnv, shipZdo);

                DLogC($"Owner choose -> {chosenText} changed={changed}");
            }
            else
            {
                // Non-owners never touch the cycle keys; their choice depends only on the upgrade
                // bools they see and on the per-ship mask remembered in _lastSeenMaskByShip.
                chosenText = ChooseReadOnlyLineWithLocalCycle(shipZdo);
                if (string.IsNullOrEmpty(chosenText)) return PFail(__instance, "chosenText empty (readonly)", shipZnv, shipZdo);
            
                DLogC($"Client choose -> {chosenText}");
            }

            DLogP($"Speak -> {chosenText}");

            // Plays the speak effects at the parrot and shows the chosen key as NPC chat using the
            // component's own offset, cull distance, time to live, topic and dialog size; the
            // false that follows keeps vanilla from speaking a second line.
            __instance.m_speakEffects.Create(__instance.transform.position, __instance.transform.rotation);
            Chat.instance.SetNpcText(__instance.gameObject, __instance.m_offset, __instance.m_cullDistance, __instance.m_ttl, __instance.m_topic, chosenText, __instance.m_useLargeDialog);
            return false;
        }
        catch (Exception e)
        {
            // Any exception falls back to vanilla Speak, so the speaker still talks after a
            // failure here.
            Debug.LogError($"{LogPrefix} Speak prefix exception: {e}");
            return true;
        }
    }

    // Public: вызывается из DO/ShipUpgradeTable, чтобы объявитель сразу дал фразу
    public static void TryAnnounceNow(ZNetView shipZnv, string localizationKey)
    {
        // Public entry that filters to the target prefab before broadcasting; empty keys and
        // invalid views are dropped silently.
        if (shipZnv == null || !shipZnv.IsValid()) return;
        if (string.IsNullOrEmpty(localizationKey)) return;

        string prefab = Utils.GetPrefabName(shipZnv.gameObject);
        if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;

        AnnounceToEverybody(shipZnv, localizationKey);
    }

    // Разослать фразу объявителя всем клиентам через RPC
    private static void AnnounceToEverybody(ZNetView shipZnv, string localizationKey)
    {
        // Checks this client's announcer flag before sending. Registration is attempted again so
        // the sending view has the handler even if the Ship.Awake hook did not register it;
        // EnsureAnnounceRpcRegistered swallows duplicates.
        if (!_announcerEnabled) return;
        if (shipZnv == null || !shipZnv.IsValid()) return;

        EnsureAnnounceRpcRegistered(shipZnv);

        // Broadcast to all clients that currently have this ZNetView replicated
        shipZnv.InvokeRPC(ZNetView.Everybody, RpcAnnounce, localizationKey);

        DLogA($"Broadcast announce {localizationKey}");
    }

    /// <summary>
    /// The lambda captures shipZnv, so the handler knows which ship it belongs to while the RPC
    /// payload carries only the localization key.
    /// </summary>
    private static void EnsureAnnounceRpcRegistered(ZNetView shipZnv)
    {
        if (shipZnv == null || !shipZnv.IsValid()) return;

        // Важно: ZNet.RegisterRPC делает _rpcFunctions.Add(name, ...) и бросает исключение,
        // если рега уже была. Поэтому здесь всегда глушим исключения.
        try
        {
            shipZnv.Register<string>(RpcAnnounce, (sender, localizationKey) => RPC_Announce(shipZnv, sender, localizationKey));
        }
        catch
        {
            // already registered -> ignore silently
        }
    }

    /// <summary>
    /// Runs on every client that gets the broadcast, and shows the line on the galleon whose view
    /// received it.
    /// </summary>
    private static void RPC_Announce(ZNetView shipZnv, long sender, string localizationKey)
    {
        // Exceptions are logged and swallowed so a bad announcement does not propagate into RPC
        // dispatch. A client with no local player shows nothing.
        try
        {
            if (!_announcerEnabled) return;
            if (string.IsNullOrEmpty(localizationKey)) return;

            if (Player.m_localPlayer == null) return;

            ShowAnnounceLocally(shipZnv, localizationKey);
            return;
        }
        catch (Exception e)
        {
            Debug.LogError($"{LogPrefix} RPC_Announce exception: {e}");
        }
    }

    private static void ShowAnnounceLocally(ZNetView shipZnv, string localizationKey)
    {
        if (shipZnv == null || !shipZnv.IsValid()) return;

        // Transform.Find with a slash-separated path walks descendants by name from the ship root,
        // so the announcer must sit exactly at AnnouncerPath.
        Transform ann = shipZnv.transform.Find(AnnouncerPath);
        if (ann == null)
        {
            DLogW($"Announcer path not found on ship: {AnnouncerPath}");
            return;
        }

        // A missing RandomSpeak is tolerated: no effects play, and the chat bubble uses fixed
        // fallbacks of zero offset, cull distance 15, time to live 6, empty topic and small
        // dialog.
        RandomSpeak rs = ann.GetComponent<RandomSpeak>();
        if (rs == null)
        {
            DLogW("Announcer has no RandomSpeak component, using fallback params");
        }

        Vector3 pos = ann.position;
        Quaternion rot = ann.rotation;

        if (rs != null)
        {
            rs.m_speakEffects.Create(pos, rot, null);
        }

        Vector3 offset = (rs != null) ? rs.m_offset : Vector3.zero;
        float cull = (rs != null) ? rs.m_cullDistance : 15f;
        float ttl = (rs != null) ? rs.m_ttl : 6f;
        string topic = (rs != null) ? rs.m_topic : "";
        bool large = (rs != null) && rs.m_useLargeDialog;

        // The localization key itself is passed as the text, just as the parrot path passes its
        // chosen keys.
        Chat.instance.SetNpcText(ann.gameObject, offset, cull, ttl, topic, localizationKey, large);

        DLogA($"Local announce {localizationKey}");
    }

    // ---------------------------------------------------------------------
    // OWNER logic: init/sync PARROT cycle
    // ---------------------------------------------------------------------
    private static bool UpdateParrotStateAndCycle(ZDO shipZdo)
    {
        // The mask is recomputed from the upgrade bools on every call. The first call on a ship
        // writes the flag, the mask, a new cycle and index 0. Later calls rebuild only when the
        // stored mask differs: stored 9 (lantern, bell) and then a cannon install gives 11, so the
        // cycle is rebuilt and restarts at 0. It returns true whenever it wrote a new cycle.
        int mask = ComputeUpgradeMask(shipZdo);

        if (!shipZdo.GetBool(ZdoParrotInitializedKey, false))
        {
            shipZdo.Set(ZdoParrotInitializedKey, true);
            shipZdo.Set(ZdoParrotUpgradeMaskKey, mask);

            string cycle = BuildNewCycle(shipZdo);
            shipZdo.Set(ZdoParrotCycleKey, cycle);
            shipZdo.Set(ZdoParrotCycleIndexKey, 0);

            DLogP($"Initialized parrot state maskNow={mask} cycle='{cycle}'");
            return true;
        }

        int lastMask = shipZdo.GetInt(ZdoParrotUpgradeMaskKey, 0);

        if (lastMask != mask)
        {
            shipZdo.Set(ZdoParrotUpgradeMaskKey, mask);

            string newCycle = BuildNewCycle(shipZdo);
            shipZdo.Set(ZdoParrotCycleKey, newCycle);
            shipZdo.Set(ZdoParrotCycleIndexKey, 0);

            DLogP($"Upgrades changed prevMask={lastMask} maskNow={mask} newCycle='{newCycle}'");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the stored cycle and index and rebuilds when the cycle is empty or the index has run
    /// past its end. For cycle "101,0,104" with index 2, it speaks token 104 and stores 3; the next
    /// call finds 3 ≥ 3, builds a fresh shuffle and speaks its first token.
    /// </summary>
    private static string GetNextFromCycle(ZDO shipZdo)
    {
        string cycle = shipZdo.GetString(ZdoParrotCycleKey, "");
        int idx = shipZdo.GetInt(ZdoParrotCycleIndexKey, 0);

        if (string.IsNullOrEmpty(cycle))
        {
            cycle = BuildNewCycle(shipZdo);
            shipZdo.Set(ZdoParrotCycleKey, cycle);
            idx = 0;
            shipZdo.Set(ZdoParrotCycleIndexKey, 0);

            DLogC("Cycle was empty -> rebuilt");
        }

        // RemoveEmptyEntries discards stray commas, so "0,,101" counts as two tokens, and the
        // stored index counts these filtered parts.
        string[] parts = cycle.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";

        if (idx >= parts.Length)
        {
            cycle = BuildNewCycle(shipZdo);
            shipZdo.Set(ZdoParrotCycleKey, cycle);
            idx = 0;
            shipZdo.Set(ZdoParrotCycleIndexKey, 0);

            parts = cycle.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";

            DLogC("Cycle ended -> rebuilt");
        }

        int curToken;
        if (!int.TryParse(parts[idx].Trim(), out curToken)) return "";

        // The index is advanced before the text is resolved, so a token that resolves to nothing
        // still uses up its slot.
        shipZdo.Set(ZdoParrotCycleIndexKey, idx + 1);

        // Local texts are rebuilt from the current bools, so token N maps to the Nth
        // installed-upgrade line, in UpgradeDefs order, at speaking time.
        List<WeightedText> localTexts = BuildLocalTexts(shipZdo);
        return ResolveTextByIndex(curToken, localTexts);
    }

    private static string ChooseReadOnlyLineWithLocalCycle(ZDO shipZdo)
    {
        if (shipZdo == null) return "";

        // Mask used only to decide whether we should refresh our local pool
        int mask = ComputeUpgradeMask(shipZdo);

        // Refresh local pool when ship state changes (decor: upgrades) — no RPC, no cycle decisions
        ZDOID shipId = shipZdo.m_uid;
        // Starts true, so a ship seen for the first time counts as changed: if any upgrade is
        // installed, its first line on this client is an upgrade line.
        bool maskChanged = true;

        int last;
        if (_lastSeenMaskByShip.TryGetValue(shipId, out last))
        {
            maskChanged = (last != mask);
        }

        // Remembered per ZDOID for the life of the process; entries are only added or overwritten
        // here.
        _lastSeenMaskByShip[shipId] = mask;

        // Local pool: tagged upgrade lines (dedupe is natural because we select by tag)
        List<WeightedText> localTexts = BuildLocalTexts(shipZdo);

        if (maskChanged)
        {
            DLogC($"Client pool changed id={shipId} lastMask={(_lastSeenMaskByShip.ContainsKey(shipId) ? last.ToString() : "<none>")} nowMask={mask} localLines={localTexts.Count}");
        }

        // If state changed — always show a fresh upgrade line (if any upgrades are installed),
        // no waiting for cycle weirdness or stale ZDO.
        if (maskChanged && localTexts != null && localTexts.Count > 0)
        {
            // After a change only upgrade lines are candidates; with lantern and bell installed,
            // each has a one-in-two chance.
            return PickWeighted(localTexts);
        }

        // Otherwise: pick from full pool (6 + tagged), like client-local randomizer
        List<WeightedText> full = new List<WeightedText>();
        // Otherwise upgrade lines and the six general lines share one pool with equal weights, so
        // two upgrades give 8 entries at 1/8 each. Unlike the owner's cycle, repeats are possible.
        if (localTexts != null && localTexts.Count > 0) full.AddRange(localTexts);
        for (int i = 0; i < GeneralTexts.Length; i++) full.Add(GeneralTexts[i]);

        return PickWeighted(full);
    }


    /// <summary>
    /// Builds a weighted shuffle. Each pass draws one remaining token with probability proportional
    /// to its weight and removes it, so each token is placed once. With two upgrade lines the
    /// result has 8 tokens, such as "101,0,104,100,1,103,105,102". The empty return cannot occur
    /// while GeneralTexts has entries.
    /// </summary>
    private static string BuildNewCycle(ZDO shipZdo)
    {
        List<WeightedText> localTexts = BuildLocalTexts(shipZdo);

        // tokens: 0..N-1 for local texts, 100.. for general texts
        List<int> tokens = new List<int>();
        List<float> weights = new List<float>();

        for (int i = 0; i < localTexts.Count; i++)
        {
            tokens.Add(i);
            weights.Add(Mathf.Max(0.0001f, localTexts[i].weight));
        }

        for (int i = 0; i < GeneralTexts.Length; i++)
        {
            tokens.Add(100 + i);
            weights.Add(Mathf.Max(0.0001f, GeneralTexts[i].weight));
        }

        if (tokens.Count == 0) return "";

        List<int> outTokens = new List<int>();

        // The weights list stays parallel to tokens, because removal happens at the same index in
        // both.
        while (tokens.Count > 0)
        {
            float total = 0f;
            for (int i = 0; i < weights.Count; i++) total += weights[i];

            // Random.Range for floats can return either end, and acc sums the same weights in the
            // same order as total, so r never exceeds the last acc and every pass draws a token.
            float r = UnityEngine.Random.Range(0f, total);
            float acc = 0f;

            for (int i = 0; i < tokens.Count; i++)
            {
                acc += weights[i];
                if (r <= acc)
                {
                    outTokens.Add(tokens[i]);
                    tokens.RemoveAt(i);
                    weights.RemoveAt(i);
                    break;
                }
            }
        }

        // Serialized as decimal tokens joined by commas, the form GetNextFromCycle splits and
        // parses.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < outTokens.Count; i++)
        {
            if (i > 0) sb.Append(",");
            sb.Append(outTokens[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A token of 100 or above selects GeneralTexts[token-100]; a lower token indexes the current
    /// local texts. Out-of-range tokens, such as 1 when only one upgrade is now installed, give an
    /// empty string.
    /// </summary>
    private static string ResolveTextByIndex(int index, List<WeightedText> localTexts)
    {
        if (index >= 100)
        {
            int gi = index - 100;
            if (gi >= 0 && gi < GeneralTexts.Length) return GeneralTexts[gi].text;
            return "";
        }

        if (index >= 0 && index < localTexts.Count) return localTexts[index].text;
        return "";
    }

    // ------------------
    // Collect texts: 1 per installed upgrade
    // ------------------
    private static List<WeightedText> BuildLocalTexts(ZDO shipZdo)
    {
        // An upgrade whose bool is missing counts as not installed; each installed upgrade
        // contributes all its lines, which is one in every row shown.
        var result = new List<WeightedText>();

        // Iterate in fixed order (as requested)
        foreach (var def in UpgradeDefs)
        {
            bool installed = shipZdo.GetBool(def.zdoBoolKey, false);
            if (!installed) continue;
            if (def.lines == null) continue;

            // one line per upgrade (or any non-empty amount by design)
            for (int i = 0; i < def.lines.Count; i++)
                result.Add(def.lines[i]);
        }

        return result;
    }

    /// <summary>
    /// ORs in 1 &lt;&lt; bit for each installed upgrade, so lantern (bit 0) and anvil (bit 8) give
    /// 1 + 256 = 257. Masks are only compared for equality to detect changes.
    /// </summary>
    private static int ComputeUpgradeMask(ZDO shipZdo)
    {
        int mask = 0;

        foreach (var def in UpgradeDefs)
        {
            bool installed = shipZdo.GetBool(def.zdoBoolKey, false);
            if (installed) mask |= (1 << (int)def.bit);
        }

        return mask;
    }

    /// <summary>
    /// Cumulative-weight draw: with weights 1, 1 and 2 the total is 4, and r = 2.5 passes acc 1 and
    /// 2 and stops at 4, picking the third. The last return is reached only if no cumulative sum
    /// catches r.
    /// </summary>
    private static string PickWeighted(List<WeightedText> pool)
    {
        if (pool == null || pool.Count == 0) return "";

        float total = 0f;
        for (int i = 0; i < pool.Count; i++)
            total += Mathf.Max(0.0001f, pool[i].weight);

        float r = UnityEngine.Random.Range(0f, total);
        float acc = 0f;

        for (int i = 0; i < pool.Count; i++)
        {
            acc += Mathf.Max(0.0001f, pool[i].weight);
            if (r <= acc)
                return pool[i].text;
        }

        return pool[pool.Count - 1].text;
    }

    // ---------------------------------------------------------------------
    // Prefab-based hide/show
    // ---------------------------------------------------------------------
    private static void ApplyParrotEnabledToShipPrefab()
    {
        try
        {
            // Without a network scene there is no prefab table and nothing happens; the
            // ZNetScene.Awake postfix calls this after Awake.
            if (ZNetScene.instance == null) return;

            // ВАЖНО: prefab именно "ShipGalleon_DO", а не    "KR_Venetian_Galleon_ship_DO_NP"
            GameObject shipPrefab = ZNetScene.instance.GetPrefab(ShipParentPrefabName);
            if (shipPrefab == null)
            {
                DLogW($"Ship prefab not found: {ShipParentPrefabName}");
                return;
            }

            Transform parrot = shipPrefab.transform.Find(ParrotPath);
            if (parrot == null)
            {
                DLogW($"Parrot path not found on prefab: {ParrotPath}");
                return;
            }

            // The child is deactivated on the prefab itself, so instances created afterwards copy
            // the inactive parrot; ships already spawned are handled by the scene-wide pass.
            parrot.gameObject.SetActive(_parrotEnabled);
            DLog($"Prefab parrot active -> {_parrotEnabled}");
        }
        catch (Exception e)
        {
            Debug.LogError($"{LogPrefix} ApplyParrotEnabledToShipPrefab exception: {e}");
        }
    }

    private static void ApplyParrotEnabledToAllShipsInScene()
    {
        try
        {
            // FindObjectsOfType returns only active objects, so ships on inactive objects are
            // skipped; every other valid view of the target prefab gets its parrot set to the
            // current flag.
            ZNetView[] all = UnityEngine.Object.FindObjectsOfType<ZNetView>();

            int applied = 0;
            foreach (ZNetView z in all)
            {
                if (z == null) continue;
                if (!z.IsValid()) continue;

                string prefab = Utils.GetPrefabName(z.gameObject);
                if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) continue;

                Transform parrot = z.transform.Find(ParrotPath);
                if (parrot == null) continue;

                parrot.gameObject.SetActive(_parrotEnabled);
                applied++;
            }

            DLog($"Runtime parrot toggle applied to ships: {applied}, enabled={_parrotEnabled}");
        }
        catch (Exception e)
        {
            Debug.LogError($"{LogPrefix} ApplyParrotEnabledToAllShipsInScene exception: {e}");
        }
    }

    // ---------------------------------------------------------------------
    // Install / Color patches -> Announcer
    // ---------------------------------------------------------------------
    [HarmonyPatch]
    static class Patch_UpgradeInstall
    {
        /// <summary>
        /// Resolves the target at patch time by type name and the exact (long, string, string)
        /// signature; returns null when that type is not loaded.
        /// </summary>
        static MethodBase TargetMethod()
        {
            // Target: ShipUpgradeTable.RPC_RequestInstallUpgrade(long sender, string zdoKey, string itemPrefabName)
            Type t = AccessTools.TypeByName("Artisan_Mastery.ShipUpgradeTable");
            if (t == null) return null;

            return AccessTools.Method(t, "RPC_RequestInstallUpgrade",
                new Type[] { typeof(long), typeof(string), typeof(string) });
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix of the same call. The prefix
        /// records whether the upgrade bool was already true, but only on the owner of a valid
        /// target ship; in every other case it stays false.
        /// </summary>
        static void Prefix(object __instance, long sender, string zdoKey, string itemPrefabName, ref bool __state)
        {
            __state = false;

            try
            {
                // The instance is typed as object because the declaring type is found by name; the
                // cast to MonoBehaviour gives access to the hierarchy, where the ship's view is
                // found.
                if (!(__instance is MonoBehaviour mono)) return;

                ZNetView shipZnv = mono.GetComponentInParent<ZNetView>();
                if (shipZnv == null || !shipZnv.IsValid()) return;

                string prefab = Utils.GetPrefabName(shipZnv.gameObject);
                if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;
                if (!shipZnv.IsOwner()) return;

                ZDO zdo = shipZnv.GetZDO();
                if (zdo == null) return;

                if (string.IsNullOrEmpty(zdoKey)) return;

                // remember previous state
                // DO может проверять "ctx.Owner", но мы берём владельца из самого ZNetView (единственная правда в игре)
                __state = zdo.GetBool(zdoKey, false);

                DLogU($"Install prefix zdoKey={zdoKey} wasInstalled={__state}");
            }
            catch (Exception e)
            {
                Debug.LogError($"{LogPrefix} UpgradeInstall prefix exception: {e}");
            }
        }

        /// <summary>
        /// Announces only on a false-to-true change seen by the owner. Installing the cannon the
        /// first time broadcasts its line; a repeated request for an installed cannon, or a call
        /// that leaves the bool false, broadcasts nothing.
        /// </summary>
        static void Postfix(object __instance, long sender, string zdoKey, string itemPrefabName, bool __state)
        {
            try
            {
                if (!(__instance is MonoBehaviour mono)) return;

                ZNetView shipZnv = mono.GetComponentInParent<ZNetView>();
                if (shipZnv == null || !shipZnv.IsValid()) return;

                string prefab = Utils.GetPrefabName(shipZnv.gameObject);
                if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;
                if (!shipZnv.IsOwner()) return;

                ZDO zdo = shipZnv.GetZDO();
                if (zdo == null) return;

                if (string.IsNullOrEmpty(zdoKey)) return;

                // check now
                bool isNowInstalled = zdo.GetBool(zdoKey, false);

                // только когда реально стало установлено
                if (__state) return;          // уже было true
                if (!isNowInstalled) return;  // не стало true

                // find lines for this upgrade (1 fixed announcerInstalledLineKey per bit)
                string localizationKey = ResolveUpgradeAnnouncerKey(zdoKey);
                // A zdoKey that is absent from UpgradeDefs maps to an empty key and is not
                // announced.
                if (string.IsNullOrEmpty(localizationKey)) return;

                DLogU($"Install detected zdoKey={zdoKey} -> announce={localizationKey}");
                AnnounceToEverybody(shipZnv, localizationKey);
            }
            catch (Exception e)
            {
                Debug.LogError($"{LogPrefix} UpgradeInstall postfix exception: {e}");
            }
        }
    }

    [HarmonyPatch]
    static class Patch_SailColor
    {
        static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("Artisan_Mastery.ShipUpgradeTable");
            if (t == null) return null;

            return AccessTools.Method(t, "RPC_SetSailColor",
                new Type[] { typeof(long), typeof(string) });
        }

        /// <summary>
        /// Carries the pre-call snapshot to the postfix: whether this client owned the ship,
        /// whether the sail upgrade was installed then, and the raw colour string before the call.
        /// </summary>
        struct State
        {
            public bool wasOwner;
            public bool sailInstalled;
            public string prevColor;
        }

        static void Prefix(object __instance, long sender, string colorId, ref State __state)
        {
            // Reset first, so every early return leaves a state that makes the postfix exit at its
            // first check.
            __state = new State { wasOwner = false, sailInstalled = false, prevColor = "" };

            try
            {
                if (!(__instance is MonoBehaviour mono)) return;

                ZNetView shipZnv = mono.GetComponentInParent<ZNetView>();
                if (shipZnv == null || !shipZnv.IsValid()) return;

                string prefab = Utils.GetPrefabName(shipZnv.gameObject);
                if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;
                if (!shipZnv.IsOwner()) return;

                ZDO zdo = shipZnv.GetZDO();
                if (zdo == null) return;

                __state.wasOwner = true;
                __state.sailInstalled = zdo.GetBool(UpgradeSail, false);
                __state.prevColor = zdo.GetString(UpgradeSailColorKey, "");

                DLogU($"SailColor prefix owner={__state.wasOwner} sailInstalled={__state.sailInstalled} prevColor={__state.prevColor}");
            }
            catch (Exception e)
            {
                Debug.LogError($"{LogPrefix} SailColor prefix exception: {e}");
            }
        }

        /// <summary>
        /// Proceeds only if the prefix saw ownership and an installed sail, then compares
        /// normalized colour ids case-insensitively. "red/11" before and "Red" after count as
        /// unchanged, while "red/11" followed by "blue/3" broadcasts the blue line.
        /// </summary>
        static void Postfix(object __instance, long sender, string colorId, State __state)
        {
            try
            {
                if (!__state.wasOwner) return;
                if (!__state.sailInstalled) return; // если паруса нет — ничего не меняем/не объявляем (как ты просил)

                if (!(__instance is MonoBehaviour mono)) return;

                ZNetView shipZnv = mono.GetComponentInParent<ZNetView>();
                if (shipZnv == null || !shipZnv.IsValid()) return;

                string prefab = Utils.GetPrefabName(shipZnv.gameObject);
                if (!string.Equals(prefab, ShipParentPrefabName, StringComparison.Ordinal)) return;

                ZDO zdo = shipZnv.GetZDO();
                if (zdo == null) return;

                // Read after the original method ran, so it reflects whatever that method stored.
                string nowColor = zdo.GetString(UpgradeSailColorKey, "");

                // normalize (DO строит "red/11" и т.п.)
                string prevId = NormalizeColorId(__state.prevColor);
                string nowId = NormalizeColorId(nowColor);

                // если реально сменился цвет
                if (string.Equals(prevId, nowId, StringComparison.OrdinalIgnoreCase)) return;

                // берём ключ именно из нового цвета (red/11 тоже поймаем)
                string localizationKey = ResolveSailColorAnnouncerKey(nowColor);
                if (string.IsNullOrEmpty(localizationKey)) return;

                DLogU($"SailColor changed prev={__state.prevColor} now={nowColor} -> announce={localizationKey}");
                AnnounceToEverybody(shipZnv, localizationKey);
            }
            catch (Exception e)
            {
                Debug.LogError($"{LogPrefix} SailColor postfix exception: {e}");
            }
        }
    }

    // ------------------
    // ZDO keys: Sail color
    // ------------------
    private const string UpgradeSailColorKey = "upgrade_sail_color";

    // ------------------
    // Announcer lines for sail colors (dictionary by colorId from the dropdown)
    // ------------------
    private static readonly Dictionary<string, string> SailColorAnnouncerLine =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "white",  "$parrot_sail_color_white_text_DO" },
        { "purple", "$parrot_sail_color_purple_text_DO" },
        { "blue",   "$parrot_sail_color_blue_text_DO" },
        { "orange", "$parrot_sail_color_orange_text_DO" },
        { "red",    "$parrot_sail_color_red_text_DO" },
        { "black",  "$parrot_sail_color_black_text_DO" }
    };

    /// <summary>
    /// Linear search by exact ordinal match; the first matching row wins, and an unknown key gives
    /// an empty string.
    /// </summary>
    private static string ResolveUpgradeAnnouncerKey(string zdoKey)
    {
        if (string.IsNullOrEmpty(zdoKey)) return "";

        for (int i = 0; i < UpgradeDefs.Length; i++)
        {
            if (string.Equals(UpgradeDefs[i].zdoBoolKey, zdoKey, StringComparison.Ordinal))
                return UpgradeDefs[i].announcerInstalledLineKey;
        }

        return "";
    }

    /// <summary>
    /// First tries the normalized id as a case-insensitive dictionary key, then substring matches
    /// on the whole lower-cased string in a fixed order, where the first matching word decides.
    /// "dark blue" normalizes to "dark", misses the dictionary and then matches "blue"; "violet"
    /// maps to purple and "gold" to orange.
    /// </summary>
    private static string ResolveSailColorAnnouncerKey(string colorRaw)
    {
        if (string.IsNullOrEmpty(colorRaw)) return "";

        // берем только id цвета (часть до пробела)
        // нормализуем и берем только id до "/" (red/11 -> red)
        string id = NormalizeColorId(colorRaw);
        if (string.IsNullOrEmpty(id)) return "";

        // если id в словаре — используем
        string key;
        if (SailColorAnnouncerLine.TryGetValue(id, out key))
            return key;

        // на случай если пришло что-то нестандартное — fallback по подстроке
        string norm = colorRaw.Trim().ToLowerInvariant();
        if (norm.Contains("white"))  return "$parrot_sail_color_white_text_DO";
        if (norm.Contains("purple") || norm.Contains("violet")) return "$parrot_sail_color_purple_text_DO";
        if (norm.Contains("blue"))   return "$parrot_sail_color_blue_text_DO";
        if (norm.Contains("orange") || norm.Contains("gold"))    return "$parrot_sail_color_orange_text_DO";
        if (norm.Contains("red") || norm.Contains("crimson"))    return "$parrot_sail_color_red_text_DO";
        if (norm.Contains("black"))  return "$parrot_sail_color_black_text_DO";

        return "";
    }

    // Берём id цвета до первого разделителя (пробел, "/", "\", ",", ".") в нижнем регистре
    private static string NormalizeColorId(string colorRaw)
    {
        if (string.IsNullOrEmpty(colorRaw)) return "";

        string id = colorRaw.Trim();
        // Cuts at the first separator only when it is not the first character: "red/11" gives
        // "red", but "/red" keeps its slash because cut is 0. The result is trimmed again and
        // lower-cased with the invariant culture.
        int cut = id.IndexOfAny(new[] { ' ', '/', '\\', ',', '.' });
        if (cut > 0) id = id.Substring(0, cut);

        return id.Trim().ToLowerInvariant();
    }
    
    /// <summary>
    /// minTOD and maxTOD are fractions of the day. When inverted, speaking is allowed only outside
    /// the window. Example: min 0.2, max 0.8 allows 0.9 and 0.1 but not 0.5.
    /// </summary>
    private static bool IsTimeAllowed(RandomSpeak rs, float dayFraction)
    {
        // Same semantics as vanilla RandomSpeak.CheckTOD (computed manually)
        if (!rs.m_invertTod)
        {
            // Without inversion both bounds are inclusive: with min 0.2 and max 0.8, exactly 0.2
            // and 0.8 are allowed.
            if (dayFraction < rs.m_minTOD) return false;
            if (dayFraction > rs.m_maxTOD) return false;
            return true;
        }
        else
        {
            // With inversion the bounds themselves are blocked, so 0.2 and 0.8 are refused along
            // with everything between them.
            if (dayFraction >= rs.m_minTOD && dayFraction <= rs.m_maxTOD) return false;
            return true;
        }
    }

    /// <summary>
    /// Walks parent links from t up to, but not including, root and joins the names with "/":
    /// Parrot under UpgradeTable under Interactive gives "Interactive/UpgradeTable/Parrot", and t
    /// equal to root gives an empty string.
    /// </summary>
    private static string GetRelativePath(Transform root, Transform t)
    {
        if (root == null || t == null) return "";
        var parts = new List<string>();
        for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            parts.Add(cur.name);

        parts.Reverse();
        return string.Join("/", parts);
    }
}

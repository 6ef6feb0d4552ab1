/*
 * Hosts every cannon under one networked object: it finds cannon, muzzle and aim-point transforms
 * by name, holds per-cannon aim limits and ammo profiles, and runs firing through two RPCs. A
 * client calls RequestFire, which clamps aim and sends RPC_Fire; only the ZNetView owner acts on
 * it, applying a per-cannon cooldown, resolving the ammo profile, computing the shot direction,
 * spawning the fire effect and the projectile, then broadcasting RPC_Cooldown so each peer shows
 * the cooldown object and reload sound. The RPCs are registered in Awake, and only when the
 * ZNetView is valid. Cannon names containing "Bot" take the bottom limits and names containing
 * "Left" fire to the left-side direction.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery;

public class CannonFireRoot : MonoBehaviour
{
    /// <summary>
    /// Both RPC names are registered in Awake and must be the same on every peer for calls to reach
    /// their handlers.
    /// </summary>
    private const string RpcFire = "RPC_CannonFire_Fire";
    private const string RpcCooldown = "RPC_CannonFire_Cooldown";

    public string HostPrefabName;
    /// <summary>
    /// Path below this transform that holds the cannons; when empty, FindCannonTransform searches
    /// this transform's own name and children instead.
    /// </summary>
    public string CannonRootPath = "Upgrades/Cannon";

    public string MuzzleChildName = "Muzzle";
    public string AimPointChildName = "AimPoint";
    public string CooldownChildName = "Cooldown";
    public string BasePivotChildName = "BasePivot";
    public string BarrelPivotChildPath = "BasePivot/BarrelPivot";

    public string HoverNameKey;
    public string HoverTextKey;
    public string HoverTextAimModeKey;

    public bool EnableVisualYaw = true;
    public bool EnableVisualPitch = true;
    public float VisualYawMultiplier = 1f;
    public float VisualPitchMultiplier = 1f;

    /// <summary>
    /// EnsureDefaultAmmoProfiles requires the first three names to be non-empty, but the profiles
    /// it adds carry their own names; DefaultSpeed and DefaultPitchDegrees are the only defaults
    /// copied into them.
    /// </summary>
    public string DefaultAmmoItemPrefabName = "CannonballBasic_DO";
    public string DefaultProjectilePrefabName = "projectile_cannonball_basic_DO";
    public string DefaultFireFxPrefabName = "fx_cannonball_basic_shot_DO";
    public string ReloadSfxPrefabName = "sfx_cannonball_basic_reload_DO";

    /// <summary>
    /// Sign of the local X axis a cannon fires along: left cannons use +X, others -X, with
    /// DefaultDirZ adding a local forward component.
    /// </summary>
    public float DefaultDirXLeftSide = 1f;
    public float DefaultDirXRightSide = -1f;
    public float DefaultDirZ;

    public float DefaultSpeed = 80f;
    /// <summary>
    /// Base pitch stored in each default profile and added to the player's clamped pitch when
    /// firing.
    /// </summary>
    public float DefaultPitchDegrees = 0.2f;
    public float CooldownSeconds = 3f;

    /// <summary>
    /// Distance ahead of the muzzle, along the shot direction, where the projectile spawns;
    /// negative values count as 0.
    /// </summary>
    public float SpawnForwardOffset = 0.35f;

    /// <summary>
    /// Aim limits in degrees; the Top set applies to every cannon whose name lacks "Bot".
    /// </summary>
    public float TopAimYawMin = -12f;
    public float TopAimYawMax = 12f;
    public float TopAimPitchMin = -3f;
    public float TopAimPitchMax = 18f;

    public float BottomAimYawMin = -20f;
    public float BottomAimYawMax = 20f;
    public float BottomAimPitchMin = -10f;
    public float BottomAimPitchMax = 8f;

    public float TopAimMouseSensitivity = 0.24f;
    public float BottomAimMouseSensitivity = 0.28f;

    public Vector3 TopAimCameraLocalOffset = new Vector3(0f, 0f, 0f);
    public Vector3 BottomAimCameraLocalOffset = Vector3.zero;

    /// <summary>
    /// Order matters: the first profile in list order that the inventory holds is chosen, and the
    /// list index is what travels in the RPC, so client and owner lists must line up.
    /// </summary>
    public List<AmmoProfile> AmmoProfiles = new List<AmmoProfile>();

    public bool LogProjectileOwner = true;
    /// <summary>
    /// Used when CannonFireConfig.UseOwnerGetter is null or throws.
    /// </summary>
    public bool UseOwnerFromPlayer;

    private ZNetView _hostNview;
    /// <summary>
    /// Owner-side next allowed fire time keyed by cannon name; a cannon with no entry may fire.
    /// </summary>
    private readonly Dictionary<string, float> _serverNextFireTime = new Dictionary<string, float>();
    /// <summary>
    /// Running cooldown coroutine per cannon name, kept so a new cooldown can stop the previous
    /// one.
    /// </summary>
    private readonly Dictionary<string, Coroutine> _cooldownCoroutines = new Dictionary<string, Coroutine>();

    /// <summary>
    /// Depth-first search: each child is tested, then its whole subtree, before the next sibling,
    /// so the first match in that order wins; parent itself is never matched.
    /// </summary>
    public Transform FindDeepChild(Transform parent, string childName)
    {
        if (!parent || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform found = FindDeepChild(child, childName);
            if (found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Profiles are filled before the network check so ammo lookup still works without a valid
    /// view; with no valid view the RPCs stay unregistered and RequestFire returns early.
    /// </summary>
    private void Awake()
    {
        EnsureDefaultAmmoProfiles();
        _hostNview = GetComponent<ZNetView>();

        if (!_hostNview || !_hostNview.IsValid())
        {
            CannonFireDebug.Log("Setup", "CannonFireRoot: ZNetView missing or invalid on host: " + name);
            return;
        }

        _hostNview.Register<ZPackage>(RpcFire, RPC_Fire);
        _hostNview.Register<string, float>(RpcCooldown, RPC_Cooldown);
    }
    /// <summary>
    /// Prefers the configured getter and falls back to UseOwnerFromPlayer when the getter is absent
    /// or throws.
    /// </summary>
    private bool IsUseOwnerEnabled()
    {
        if (CannonFireConfig.UseOwnerGetter == null) return UseOwnerFromPlayer;
        try { return CannonFireConfig.UseOwnerGetter(); } catch { return UseOwnerFromPlayer; }
    }

    /// <summary>
    /// Adds defaults only to an empty list, so any existing entry, even a single one, prevents
    /// them, and repeated calls add nothing. It adds five profiles: the first two at speed 60, the
    /// fifth at 50, the other two at DefaultSpeed.
    /// </summary>
    public void EnsureDefaultAmmoProfiles()
    {
        if (AmmoProfiles == null)
        {
            AmmoProfiles = new List<AmmoProfile>();
        }

        if (AmmoProfiles.Count > 0)
        {
            return;
        }

        if (string.IsNullOrEmpty(DefaultAmmoItemPrefabName) ||
            string.IsNullOrEmpty(DefaultProjectilePrefabName) ||
            string.IsNullOrEmpty(DefaultFireFxPrefabName))
        {
            CannonFireDebug.LogThrottled(
                "default_ammo_missing",
                "Ammo",
                "Default ammo profile skipped because defaults are not set",
                5.0f);
            return;
        }

        AmmoProfiles.Add(
            new AmmoProfile(
                "CannonballStone_DO",
                "projectile_cannonball_stone_DO",
                "fx_cannonball_basic_shot_DO",
                60.0f,
                DefaultPitchDegrees));

        AmmoProfiles.Add(
            new AmmoProfile(
                "CannonballGrausten_DO",
                "projectile_cannonball_grausten_DO",
                "fx_cannonball_basic_shot_DO",
                60.0f,
                DefaultPitchDegrees));

        AmmoProfiles.Add(
            new AmmoProfile(
                "CannonballIron_DO",
                "projectile_cannonball_iron_DO",
                "fx_cannonball_basic_shot_DO",
                DefaultSpeed,
                DefaultPitchDegrees));

        AmmoProfiles.Add(
            new AmmoProfile(
                "CannonballBlackmetal_DO",
                "projectile_cannonball_blackmetal_DO",
                "fx_cannonball_basic_shot_DO",
                DefaultSpeed,
                DefaultPitchDegrees));

        AmmoProfiles.Add(
            new AmmoProfile(
                "CannonballBomb_DO",
                "projectile_cannonball_bomb_DO",
                "fx_cannonball_basic_shot_DO",
                50.0f,
                DefaultPitchDegrees));
    }

    /// <summary>
    /// Clamps with this peer's limits and packs name, profile index, player id, yaw and pitch;
    /// RPC_Fire must read them back in exactly this order.
    /// </summary>
    public void RequestFire(string cannonName, int ammoProfileIndex, long playerId, float yawDegrees, float pitchDegrees)
    {
        if (!_hostNview || !_hostNview.IsValid())
        {
            return;
        }

        if (string.IsNullOrEmpty(cannonName))
        {
            return;
        }

        GetAimLimits(cannonName, out float yawMin, out float yawMax, out float pitchMin, out float pitchMax);

        float clampedYaw = Mathf.Clamp(yawDegrees, yawMin, yawMax);
        float clampedPitch = Mathf.Clamp(pitchDegrees, pitchMin, pitchMax);

        ZPackage pkg = new ZPackage();
        pkg.Write(cannonName);
        pkg.Write(ammoProfileIndex);
        pkg.Write(playerId);
        pkg.Write(clampedYaw);
        pkg.Write(clampedPitch);

        _hostNview.InvokeRPC(RpcFire, pkg);
    }

    private void RPC_Fire(long sender, ZPackage pkg)
    {
        string cannonName = pkg.ReadString();
        int ammoProfileIndex = pkg.ReadInt();
        long playerId = pkg.ReadLong();
        float serverYawDegrees = pkg.ReadSingle();
        float serverPitchDegrees = pkg.ReadSingle();

        // Every peer that receives the call returns here unless it owns the view, so only the
        // owner spawns anything.
        if (!_hostNview || !_hostNview.IsValid() || !_hostNview.IsOwner())
        {
            return;
        }

        EnsureDefaultAmmoProfiles();

        float now = Time.time;

        // Example: CooldownSeconds 3 and a shot at time 10 stores 13, so a request at 12.5 is
        // dropped and one at 13 passes.
        if (_serverNextFireTime.TryGetValue(cannonName, out float nextTime) && now < nextTime)
        {
            CannonFireDebug.LogThrottled(
                "cooldown_block_" + cannonName,
                "Cooldown",
                "Server blocked fire by cooldown cannon=" + cannonName + " remaining=" + (nextTime - now).ToString("0.00"),
                0.5f);
            return;
        }

        // The timer is set before the profile and transform lookups, so a request that fails below
        // still starts the cooldown window.
        _serverNextFireTime[cannonName] = now + Mathf.Max(0.05f, CooldownSeconds);

        AmmoProfile ammoProfile = GetAmmoProfile(ammoProfileIndex);
        if (ammoProfile == null)
        {
            CannonFireDebug.Log(
                "Ammo",
                "Server ammo profile missing index=" + ammoProfileIndex + " cannon=" + cannonName);
            return;
        }

        Transform cannonTr = FindCannonTransform(cannonName);
        if (!cannonTr)
        {
            CannonFireDebug.Log("Fire", "Server cannon transform not found: " + cannonName);
            return;
        }

        Transform muzzle = FindMuzzle(cannonTr);
        if (!muzzle)
        {
            CannonFireDebug.Log(
                "Fire",
                "Server muzzle not found cannon=" + cannonName + " child=" + MuzzleChildName);
            return;
        }

        // Clamped again with the owner's limits, since the values arrive from whichever peer sent
        // the RPC.
        GetAimLimits(cannonName, out float yawMin, out float yawMax, out float pitchMin, out float pitchMax);

        float clampedYaw = Mathf.Clamp(serverYawDegrees, yawMin, yawMax);
        float clampedPitch = Mathf.Clamp(serverPitchDegrees, pitchMin, pitchMax);

        // The profile's base pitch adds to the aim pitch: 0.2 plus a clamped 5 gives 5.2 degrees.
        float effectivePitch = ammoProfile.PitchDegrees + clampedPitch;
        Vector3 dirWorld = ComputeWorldDirection(cannonTr, cannonName, effectivePitch, clampedYaw);
        // Speed has a 0.1 floor so the velocity is never zero.
        Vector3 velocity = dirWorld * Mathf.Max(0.1f, ammoProfile.Speed);

        // Example: muzzle at (0,0,0), direction (1,0,0) and offset 0.35 spawns the projectile at
        // (0.35,0,0).
        Vector3 projectilePos = muzzle.position + (dirWorld * Mathf.Max(0.0f, SpawnForwardOffset));
        Quaternion projectileRot = Quaternion.LookRotation(dirWorld, Vector3.up);

        Character owner = null;
        // The owner is set only when the option is on, playerId is non-zero, the player is found
        // and that player's object is owned by the sender; otherwise the projectile gets a null
        // owner.
        if (IsUseOwnerEnabled() && playerId != 0)
        {
            Player ownerPlayer = Player.GetPlayer(playerId);
            if (ownerPlayer != null && IsPlayerOwnedBy(ownerPlayer, sender))
            {
                owner = ownerPlayer;
            }
            else if (ownerPlayer != null)
            {
                CannonFireDebug.LogThrottled(
                    "owner_mismatch_" + playerId,
                    "Rpc",
                    "UseOwner enabled but playerId does not belong to sender playerId=" + playerId + " sender=" + sender + " cannon=" + cannonName,
                    2.0f);
            }
            else
            {
                CannonFireDebug.LogThrottled(
                    "owner_missing_" + playerId,
                    "Rpc",
                    "UseOwner enabled but Player.GetPlayer failed playerId=" + playerId + " cannon=" + cannonName,
                    2.0f);
            }
        }

        // The fire effect goes through ZNetScene.SpawnObject, while the projectile is instantiated
        // directly on this owner.
        SpawnFireFxEverybody(muzzle.position, projectileRot, ammoProfile.FireFxPrefabName);
        SpawnProjectileServer(
            projectilePos,
            projectileRot,
            velocity,
            ammoProfile.ProjectilePrefabName,
            owner,
            cannonName,
            playerId);

        // Uses the same 0.05 s floor as the fire timer so the visual matches the cooldown.
        TriggerCooldownVisualEverybody(cannonName, Mathf.Max(0.05f, CooldownSeconds));
    }

    /// <summary>
    /// Compares the owner of the player's ZDO with the RPC sender id.
    /// </summary>
    private static bool IsPlayerOwnedBy(Player player, long sender)
    {
        ZNetView playerView = player.GetComponent<ZNetView>();
        return playerView && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender;
    }

    /// <summary>
    /// With a root path, an empty name or one equal to the root's name returns the root itself;
    /// otherwise the name is looked up below the root, and Transform.Find also accepts a
    /// slash-separated path.
    /// </summary>
    public Transform FindCannonTransform(string cannonName)
    {
        if (string.IsNullOrEmpty(CannonRootPath))
        {
            if (transform.name == cannonName)
            {
                return transform;
            }

            return transform.Find(cannonName);
        }

        Transform cannonRoot = transform.Find(CannonRootPath);
        if (!cannonRoot)
        {
            return null;
        }

        if (string.IsNullOrEmpty(cannonName) || cannonRoot.name == cannonName)
        {
            return cannonRoot;
        }

        return cannonRoot.Find(cannonName);
    }

    /// <summary>
    /// A direct child is tried first, then a depth-first search of the whole hierarchy.
    /// </summary>
    public Transform FindMuzzle(Transform cannonTr)
    {
        if (!cannonTr || string.IsNullOrEmpty(MuzzleChildName))
        {
            return null;
        }

        Transform direct = cannonTr.Find(MuzzleChildName);
        if (direct)
        {
            return direct;
        }

        return FindDeepChild(cannonTr, MuzzleChildName);
    }

    /// <summary>
    /// Falls back to the muzzle when no aim point exists, logging at most every 2 s per cannon.
    /// </summary>
    public Transform FindAimPoint(Transform cannonTr)
    {
        if (!cannonTr || string.IsNullOrEmpty(AimPointChildName))
        {
            return null;
        }

        Transform direct = cannonTr.Find(AimPointChildName);
        if (direct)
        {
            return direct;
        }

        Transform muzzle = FindMuzzle(cannonTr);
        if (muzzle)
        {
            CannonFireDebug.LogThrottled(
                "aimpoint_fallback_" + cannonTr.name,
                "Aim",
                "AimPoint missing, using Muzzle as camera fallback cannon=" + cannonTr.name,
                2.0f);
            return muzzle;
        }

        return null;
    }

    /// <summary>
    /// Any out-of-range index, including the -1 set by failed lookups, returns null.
    /// </summary>
    public AmmoProfile GetAmmoProfile(int index)
    {
        if (AmmoProfiles == null || AmmoProfiles.Count == 0)
        {
            return null;
        }

        if (index < 0 || index >= AmmoProfiles.Count)
        {
            return null;
        }

        return AmmoProfiles[index];
    }

    /// <summary>
    /// Case-insensitive substring test, so "CannonLEFT" and "leftTop" both count as left.
    /// </summary>
    public static bool IsLeftCannonName(string cannonName)
    {
        if (string.IsNullOrEmpty(cannonName))
        {
            return false;
        }

        return cannonName.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Also a substring test, so both "Bot" and "Bottom" select the bottom limits.
    /// </summary>
    public static bool IsBottomCannonName(string cannonName)
    {
        if (string.IsNullOrEmpty(cannonName))
        {
            return false;
        }

        return cannonName.IndexOf("Bot", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public void GetAimLimits(
    string cannonName,
    out float yawMin,
    out float yawMax,
    out float pitchMin,
    out float pitchMax)
    {
        if (IsBottomCannonName(cannonName))
        {
            yawMin = BottomAimYawMin;
            yawMax = BottomAimYawMax;
            pitchMin = BottomAimPitchMin;
            pitchMax = BottomAimPitchMax;
            return;
        }

        yawMin = TopAimYawMin;
        yawMax = TopAimYawMax;
        pitchMin = TopAimPitchMin;
        pitchMax = TopAimPitchMax;
    }
    public float GetAimMouseSensitivity(string cannonName)
    {
        if (IsBottomCannonName(cannonName))
        {
            return BottomAimMouseSensitivity;
        }

        return TopAimMouseSensitivity;
    }

    public Vector3 GetAimCameraLocalOffset(string cannonName)
    {
        if (IsBottomCannonName(cannonName))
        {
            return BottomAimCameraLocalOffset;
        }

        return TopAimCameraLocalOffset;
    }

    /// <summary>
    /// Builds a local side vector, converts it to world space, turns it by yaw about world up, then
    /// by pitch about the horizontal axis across the shot, normalizing and falling back to the
    /// cannon's right or left whenever a vector collapses. For a level cannon firing along (1,0,0),
    /// yaw 90 gives (0,0,-1) and pitch 10 gives about (0.985,0.174,0), so positive pitch raises the
    /// shot.
    /// </summary>
    public Vector3 ComputeWorldDirection(Transform cannonTr, string cannonName, float pitchDegrees, float yawDegrees)
    {
        bool left = IsLeftCannonName(cannonName);

        float dirX = left ? DefaultDirXLeftSide : DefaultDirXRightSide;
        float dirZ = DefaultDirZ;

        Vector3 localDir = new Vector3(dirX, 0.0f, dirZ);
        // A zero local vector, from both side sign and DefaultDirZ being 0, falls back to the pure
        // side axis.
        if (localDir.sqrMagnitude < 0.0001f)
        {
            localDir = left ? Vector3.right : Vector3.left;
        }

        localDir.Normalize();

        Vector3 dir = cannonTr.TransformDirection(localDir);
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = left ? cannonTr.right : -cannonTr.right;
        }

        dir.Normalize();

        dir = Quaternion.AngleAxis(yawDegrees, Vector3.up) * dir;

        // The cross product with world up is zero when the shot points straight up or down, so the
        // cannon's forward axis is used instead.
        Vector3 pitchAxis = Vector3.Cross(dir, Vector3.up);
        if (pitchAxis.sqrMagnitude < 0.0001f)
        {
            pitchAxis = cannonTr.forward;
        }

        pitchAxis.Normalize();

        dir = Quaternion.AngleAxis(pitchDegrees, pitchAxis) * dir;

        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = left ? cannonTr.right : -cannonTr.right;
        }

        dir.Normalize();
        return dir;
    }

    /// <summary>
    /// Returns a rotation whose forward axis is the exact firing direction for the same inputs.
    /// </summary>
    public Quaternion ComputeAimRotation(Transform cannonTr, string cannonName, float pitchDegrees, float yawDegrees)
    {
        Vector3 dir = ComputeWorldDirection(cannonTr, cannonName, pitchDegrees, yawDegrees);
        return Quaternion.LookRotation(dir, Vector3.up);
    }

    /// <summary>
    /// Equipped ammo wins when it matches a profile; otherwise the first profile, in list order,
    /// that the inventory holds is used, and profileIndex stays -1 when nothing matches.
    /// </summary>
    public ItemDrop.ItemData TryFindBestAmmo(Player player, Inventory inv, out int profileIndex)
    {
        profileIndex = -1;

        if (player != null)
        {
            ItemDrop.ItemData equippedAmmo = player.GetAmmoItem();
            if (equippedAmmo != null && TryGetAmmoProfileIndex(equippedAmmo, out profileIndex))
            {
                return equippedAmmo;
            }
        }

        return TryFindFirstMatchingAmmo(inv, out profileIndex);
    }

    /// <summary>
    /// Matches either the drop prefab's raw name or the name from Utils.GetPrefabName, returning
    /// the first profile in list order.
    /// </summary>
    private bool TryGetAmmoProfileIndex(ItemDrop.ItemData item, out int profileIndex)
    {
        profileIndex = -1;

        if (item == null || item.m_dropPrefab == null || AmmoProfiles == null)
        {
            return false;
        }

        string prefabName = item.m_dropPrefab.name;
        string cleanName = Utils.GetPrefabName(item.m_dropPrefab);

        for (int i = 0; i < AmmoProfiles.Count; i++)
        {
            AmmoProfile profile = AmmoProfiles[i];
            if (profile == null || string.IsNullOrEmpty(profile.AmmoItemPrefabName))
            {
                continue;
            }

            if (prefabName == profile.AmmoItemPrefabName || cleanName == profile.AmmoItemPrefabName)
            {
                profileIndex = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Profiles form the outer loop, so profile order decides the pick even when another ammo sits
    /// earlier in the inventory.
    /// </summary>
    public ItemDrop.ItemData TryFindFirstMatchingAmmo(Inventory inv, out int profileIndex)
    {
        profileIndex = -1;

        if (inv == null || AmmoProfiles == null || AmmoProfiles.Count == 0)
        {
            return null;
        }

        for (int i = 0; i < AmmoProfiles.Count; i++)
        {
            AmmoProfile profile = AmmoProfiles[i];
            if (profile == null || string.IsNullOrEmpty(profile.AmmoItemPrefabName))
            {
                continue;
            }

            ItemDrop.ItemData found = FindItemByPrefabName(inv, profile.AmmoItemPrefabName);
            if (found != null)
            {
                profileIndex = i;
                return found;
            }
        }

        return null;
    }

    private ItemDrop.ItemData FindItemByPrefabName(Inventory inv, string prefabName)
    {
        if (inv == null || string.IsNullOrEmpty(prefabName))
        {
            return null;
        }

        List<ItemDrop.ItemData> items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item == null || item.m_dropPrefab == null)
            {
                continue;
            }

            string prefab = item.m_dropPrefab.name;
            if (prefab == prefabName)
            {
                return item;
            }

            string cleanName = Utils.GetPrefabName(item.m_dropPrefab);
            if (cleanName == prefabName)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Sent to everybody, so the owner runs RPC_Cooldown as well as the other peers.
    /// </summary>
    private void TriggerCooldownVisualEverybody(string cannonName, float duration)
    {
        if (!_hostNview || !_hostNview.IsValid() || string.IsNullOrEmpty(cannonName))
        {
            return;
        }

        _hostNview.InvokeRPC(ZNetView.Everybody, RpcCooldown, cannonName, duration);
    }

    /// <summary>
    /// Runs on each peer: finds the cannon's cooldown object, restarts it, plays the reload sound
    /// under it and schedules it to switch off after the duration.
    /// </summary>
    private void RPC_Cooldown(long sender, string cannonName, float duration)
    {
        if (!_hostNview || !_hostNview.IsValid())
        {
            return;
        }

        if (string.IsNullOrEmpty(cannonName))
        {
            return;
        }

        Transform cannonTr = FindCannonTransform(cannonName);
        if (!cannonTr)
        {
            CannonFireDebug.LogThrottled(
                "cooldown_missing_cannon_" + cannonName,
                "Cooldown",
                "Cannon transform not found: " + cannonName,
                2.0f);
            return;
        }

        Transform cooldownTr = FindDeepChild(cannonTr, CooldownChildName);
        if (!cooldownTr)
        {
            CannonFireDebug.LogThrottled(
                "cooldown_child_missing_" + cannonName,
                "Cooldown",
                "Cooldown child not found: " + cannonName + "/" + CooldownChildName,
                2.0f);
            return;
        }

        GameObject cooldownGo = cooldownTr.gameObject;

        // Stopping the earlier coroutine keeps an older timer from switching off the object during
        // a newer cooldown.
        if (_cooldownCoroutines.TryGetValue(cannonName, out Coroutine running) && running != null)
        {
            StopCoroutine(running);
            _cooldownCoroutines[cannonName] = null;
        }

        // Turning it off then on re-enables the object even when it is already active, so anything
        // that runs on enable starts again.
        cooldownGo.SetActive(false);
        cooldownGo.SetActive(true);

        if (!string.IsNullOrEmpty(ReloadSfxPrefabName))
        {
            GameObject sfxPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(ReloadSfxPrefabName) : null;
            if (sfxPrefab)
            {
                // Instantiated locally as a child of the cooldown object, with a zeroed local pose
                // so it plays at that object.
                GameObject sfxInstance = Instantiate(sfxPrefab, cooldownTr, false);
                sfxInstance.transform.localPosition = Vector3.zero;
                sfxInstance.transform.localRotation = Quaternion.identity;
                sfxInstance.SetActive(true);
            }
            else
            {
                CannonFireDebug.LogThrottled(
                    "reload_sfx_missing",
                    "Cooldown",
                    "Reload SFX prefab not found: " + ReloadSfxPrefabName,
                    3.0f);
            }
        }

        float safeDuration = Mathf.Max(0.05f, duration);
        _cooldownCoroutines[cannonName] = StartCoroutine(CooldownDisableRoutine(cannonName, cooldownGo, safeDuration));
    }

    /// <summary>
    /// Switches the object off after the wait unless it was destroyed, then clears the stored
    /// coroutine for that cannon.
    /// </summary>
    private IEnumerator CooldownDisableRoutine(string cannonName, GameObject cooldownGo, float duration)
    {
        yield return new WaitForSeconds(duration);

        if (cooldownGo != null)
        {
            cooldownGo.SetActive(false);
        }

        _cooldownCoroutines[cannonName] = null;
    }

    private void SpawnFireFxEverybody(Vector3 pos, Quaternion rot, string fireFxPrefabName)
    {
        if (string.IsNullOrEmpty(fireFxPrefabName))
        {
            return;
        }

        GameObject fireFxPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(fireFxPrefabName) : null;
        if (!fireFxPrefab)
        {
            CannonFireDebug.LogThrottled(
                "fire_fx_missing_" + fireFxPrefabName,
                "Projectile",
                "Fire FX prefab not found: " + fireFxPrefabName,
                3.0f);
            return;
        }

        ZNetScene.instance.SpawnObject(pos, rot, fireFxPrefab);
    }

    /// <summary>
    /// Tries a Projectile component on the root and then on the children, then IProjectile the same
    /// way, then a Rigidbody; the first found gets the velocity, with Setup given the owner and
    /// velocity and -1 and nulls for the rest.
    /// </summary>
    private void SpawnProjectileServer(
    Vector3 pos,
    Quaternion rot,
    Vector3 velocity,
    string projectilePrefabName,
    Character owner,
    string cannonName,
    long playerId)
    {
        if (string.IsNullOrEmpty(projectilePrefabName))
        {
            CannonFireDebug.Log("Projectile", "Projectile prefab name is empty cannon=" + cannonName);
            return;
        }

        GameObject projPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(projectilePrefabName) : null;
        if (!projPrefab)
        {
            CannonFireDebug.Log("Projectile", "Projectile prefab not found: " + projectilePrefabName);
            return;
        }

        GameObject instance = UnityEngine.Object.Instantiate(projPrefab, pos, rot);
        // Activates the instance in case the prefab is stored inactive.
        instance.SetActive(true);

        Projectile projIface = instance.GetComponent<Projectile>();
        if (projIface == null)
        {
            projIface = instance.GetComponentInChildren<Projectile>();
        }

        if (projIface != null)
        {
            projIface.Setup(owner, velocity, -1.0f, null, null, null);
            return;
        }

        IProjectile compatible = instance.GetComponent<IProjectile>();
        if (compatible == null)
        {
            compatible = instance.GetComponentInChildren<IProjectile>();
        }

        if (compatible != null)
        {
            compatible.Setup(owner, velocity, -1.0f, null, null, null);
            return;
        }

        Rigidbody body = instance.GetComponent<Rigidbody>();
        if (body)
        {
            body.velocity = velocity;
            return;
        }

        CannonFireDebug.Log(
            "Projectile",
            "Projectile has no Projectile, no IProjectile and no Rigidbody: " + projectilePrefabName);
    }

    /// <summary>
    /// Formats each component with two decimals: (1,0.5,0) becomes "(1.00,0.50,0.00)".
    /// </summary>
    private static string Vec(Vector3 v)
    {
        return "(" + v.x.ToString("0.00") + "," + v.y.ToString("0.00") + "," + v.z.ToString("0.00") + ")";
    }
}

/*
 * Lets several mods that each carry this class share one set of rules, each of which gives the
 * local player a status effect while a required effect is present and the rule's conditions hold.
 * Each copy serializes its rules into plain dictionaries kept in an AppDomain data slot. The first
 * copy to initialize becomes owner, and only its Harmony patches go on to run the runtime. On each
 * throttled FixedUpdate the owner recompiles the registry when its revision or the ObjectDB
 * changes, then caches nearby-object scans and evaluates the rules. It picks exclusive-group
 * winners and adds or removes granted effects through per-effect reference counts, while tooltip
 * patches append each rule's conditions to its required effect's tooltip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// DO Conditional Status Effect System
    ///
    /// SHARED RUNTIME API — file-scope class with static members.
    /// The first mod to load claims ownership and runs the shared runtime.
    ///
    /// No Unity component, no AddComponent — all state lives in
    /// static fields and a ConditionalWeakTable<Player, PlayerRuntimeState>.
    ///
    /// ============================================================
    /// EDIT CHECKLIST FOR NEW MOD ADOPTERS
    /// ============================================================
    ///
    /// 1. Set OwnerModGUID to your mod's BepInEx GUID.
    /// 2. Replace BuildLocalDefinitions() with your mod's rules.
    ///
    /// IMPORTANT:
    /// Rule IDs must be globally unique across ALL mods that share this file.
    /// </summary>
    public static class ConditionalStatusEffectSystem
    {
        // ============================================================
        // SECTION 1: SHARED CONFIG — IMPORTANT!!!
        // ============================================================

        private const string OwnerModGUID = "Solrirex.Artisan_Mastery";              // EDIT THIS — set to your mod's BepInEx GUID
        private const bool EnableDebugLogs = false;

        /// <summary>
        /// Written to the shared slot by the owner and into every serialized rule. A copy whose
        /// value differs from the owner's only logs a warning; it still registers its rules and the
        /// owner still compiles them.
        /// </summary>
        private const int ApiVersion = 1;

        /// <summary>
        /// These AppDomain data slot names are the contract between copies in different assemblies.
        /// Every copy must use the identical strings to find the same owner, API version, rule list
        /// and revision counter.
        /// </summary>
        private const string SharedOwnerKey = "DO_ConditionalStatusEffectSystem_Owner"; 
        private const string SharedApiVersionKey = "DO_ConditionalStatusEffectSystem_ApiVersion"; 
        private const string SharedRulesKey = "DO_ConditionalStatusEffectSystem_Rules"; 
        private const string SharedRevisionKey = "DO_ConditionalStatusEffectSystem_Revision"; 

        /// <summary>
        /// RuntimeTick does its work at most once per FastCheckInterval seconds of game time.
        /// Nearby scans run at most once per SpatialCheckInterval, so spatial results can lag by
        /// about that long while the other conditions are re-read every fast tick.
        /// </summary>
        private const float FastCheckInterval = 0.25f;
        private const float SpatialCheckInterval = 0.75f;
        /// <summary>
        /// Length of each player's reusable collider array for Scene-scope scans.
        /// OverlapSphereNonAlloc never reports more hits than this.
        /// </summary>
        private const int ColliderBufferSize = 256;

        /// <summary>
        /// Per-player state keyed weakly, so a destroyed Player's entry can be collected without
        /// explicit removal. GetOrCreateValue builds a fresh PlayerRuntimeState on first access.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerRuntimeState> RuntimeStates =
            new ConditionalWeakTable<Player, PlayerRuntimeState>();

        /// <summary>
        /// Rules compiled from the shared registry, kept in registry order. That order decides ties
        /// between equal priorities inside an exclusive group.
        /// </summary>
        private static readonly List<CompiledRule> CompiledRules =
            new List<CompiledRule>();

        /// <summary>
        /// Compiled rules grouped by the name hash of their required effect. This lookup is cleared
        /// and refilled together with the others on every rebuild.
        /// </summary>
        private static readonly Dictionary<int, List<CompiledRule>> RulesByRequiredSE =
            new Dictionary<int, List<CompiledRule>>();

        /// <summary>
        /// Holds only rules with ShowInTooltip, keyed by required-effect hash, so a status effect's
        /// tooltip can find the rules it gates.
        /// </summary>
        private static readonly Dictionary<int, List<CompiledRule>> RulesByTooltipSE =
            new Dictionary<int, List<CompiledRule>>();

        /// <summary>
        /// Maps Id to compiled rule. Any ActiveRules entry whose Id is missing here is treated as
        /// stale and released through the granted hash stored with it.
        /// </summary>
        private static readonly Dictionary<string, CompiledRule> RulesById =
            new Dictionary<string, CompiledRule>(StringComparer.Ordinal);

        /// <summary>
        /// Together with _lastResolvedRevision this records which ObjectDB and registry revision
        /// the compiled lookups were built from. The starting value -1 never equals a real
        /// revision, which is at least 0, so the first check always rebuilds.
        /// </summary>
        private static ObjectDB _resolvedObjectDb;
        private static int _lastResolvedRevision = -1;
        /// <summary>
        /// Guards this copy against registering its rules twice, since Initialize and every patch
        /// call EnsureLocalInitialized.
        /// </summary>
        private static bool _localInitialized;

        // ============================================================
        // SECTION 2: INITIALIZATION
        // ============================================================

        /// <summary>
        /// Called by ModEntry.Awake on each mod that uses this shared system.
        /// The first mod to call this establishes shared ownership; every
        /// mod registers its rules.
        /// </summary>
        public static void Initialize()
        {
            EnsureLocalInitialized();
        }

        private static void EnsureLocalInitialized()
        {
            // The flag is set before anything else, so any later call, even one reached while the
            // steps below run, is a no-op.
            if (_localInitialized)
                return;

            _localInitialized = true;

            // Ownership is settled before registration so the log below can report it.
            // Registration happens whether or not this copy becomes owner, because the owner
            // compiles the rules of every copy from the shared list.
            TryClaimSystemOwner();
            RegisterLocalDefinitionsIntoSharedRegistry();

            Log($"Initialized local copy. Owner={IsSystemOwner()}, Mod={OwnerModGUID}");
        }

        // ============================================================
        // SECTION 3: EDIT HERE — rule IDs and SE names
        // ============================================================

        private static string RuleID(string localId)
        {
            // Example: "MinerPickaxe" becomes "Solrirex.Artisan_Mastery:MinerPickaxe". The GUID
            // prefix keeps IDs from different mods apart in the shared registry.
            return $"{OwnerModGUID}:{localId}";
        }

        /// <summary>
        /// Produces the same GUID-prefixed form as RuleID. An ExclusiveGroup value built this way
        /// only matches groups that use the same full string.
        /// </summary>
        private static string GroupID(string localId)
        {
            return $"{OwnerModGUID}:{localId}";
        }

        /// <summary>
        /// Each definition pairs a RequiredSE that gates it with a GrantedSE that it adds, plus
        /// conditions combined by Mode, which is All here because it is left unset. The names are
        /// status-effect prefab names. They are hashed and looked up in ObjectDB only at compile
        /// time, so an unknown name is skipped there, not here.
        /// </summary>
        private static List<ConditionalEffectDef> BuildLocalDefinitions()
        {
            var definitions = new List<ConditionalEffectDef>();

            // Pickaxe + Miner while holding a Pickaxe.
            var minerPickaxe = new ConditionalEffectDef
            {
                Id = RuleID("MinerPickaxe"),
                RequiredSE = "SE_MinerArmor_DO",
                GrantedSE = "SE_Condition_MinerArmor_Pickaxe_DO",
            };

            // Holds while the current weapon's skill type is Pickaxes. The tooltip shows the
            // $pickaxe_DO key instead of the generated skill label.
            minerPickaxe.Conditions.Add(
                EquippedSkillType(Skills.SkillType.Pickaxes, "$pickaxe_DO")
            );

            definitions.Add(minerPickaxe);

            // Sailor near a Ship.
            var sailorNearShip = new ConditionalEffectDef
            {
                Id = RuleID("SailorNearShip"),
                RequiredSE = "SE_SailorArmor_DO",
                GrantedSE = "SE_Condition_SailorArmor_Near_Ship_DO",
            };

            // Pieces scope searches only building pieces within 25 units. For each piece it checks
            // the piece, its parents and its children for a Ship component.
            sailorNearShip.Conditions.Add(
                NearbyComponent<Ship>(
                    radius: 25f,
                    scope: NearbyComponentScope.Pieces,
                    tooltipValueKey: "$ship_DO"
                )
            );

            definitions.Add(sailorNearShip);

            // Plague armor while health is below 25%.
            var plagueLowHealth = new ConditionalEffectDef
            {
                Id = RuleID("PlagueLowHealth"),
                RequiredSE = "SE_PlagueArmor_DO",
                GrantedSE = "SE_Condition_PlagueArmor_HP_Low_DO",
            };

            // Holds while the health fraction is strictly under 0.25, so at exactly 25% health the
            // condition is false.
            plagueLowHealth.Conditions.Add(
                ResourceThreshold(
                    resource: ResourceType.Health,
                    comparison: ThresholdComparison.Below,
                    normalizedValue: 0.25f
                )
            );

            definitions.Add(plagueLowHealth);

            return definitions;
        }

        // ============================================================
        // SECTION 4: CONDITION BUILDERS
        // ============================================================

        public enum ConditionMode
        {
            /// <summary>
            /// The numeric values are serialized into the shared registry and cast back on compile,
            /// so they must stay the same in every copy. Evaluation treats any value other than All
            /// as Any.
            /// </summary>
            All = 0,
            Any = 1,
        }

        /// <summary>
        /// Stored as an int in the registry. An unknown value still compiles, but it evaluates
        /// false and produces an empty tooltip line.
        /// </summary>
        public enum ConditionType
        {
            ResourceThreshold = 0,
            HasStatusEffect = 1,
            EquippedSkillType = 2,
            Biome = 3,
            FilledFoodSlots = 4,
            CharacterState = 5,
            NearbyPrefab = 6,
            NearbyComponent = 7,
            NearbyCharacter = 8,
        }

        /// <summary>
        /// Like the other enums here, members are serialized by their implicit ordinal. Reordering
        /// them would change how rules registered by other copies are read.
        /// </summary>
        public enum ResourceType
        {
            Health,
            Stamina,
            Eitr,
        }

        public enum ThresholdComparison
        {
            Below,
            Above,
        }

        public enum IntegerComparison
        {
            Exactly,
            AtLeast,
            AtMost,
        }

        /// <summary>
        /// Each member maps to one Player state query in EvaluateCharacterState and to one
        /// localization key in ResolveCharacterStateDisplay.
        /// </summary>
        public enum CharacterStateType
        {
            Running,
            Sneaking,
            Swimming,
            Blocking,
            Encumbered,
            KnockedBack,
            WallRunning,
        }

        /// <summary>
        /// Pieces searches the piece list gathered around the player. Scene searches every collider
        /// found by a physics overlap, including triggers.
        /// </summary>
        public enum NearbyComponentScope
        {
            Pieces,
            Scene,
        }

        /// <summary>
        /// Friendly means "not an enemy" according to BaseAI.IsEnemy, so neutral characters count
        /// as friendly. Any skips the check entirely.
        /// </summary>
        public enum CharacterRelation
        {
            Any,
            Friendly,
            Enemy,
        }

        /// <summary>
        /// The resource and the comparison travel as ints in IntValue and IntValue2. The value is a
        /// fraction of the maximum clamped to 0..1, so passing 25 stores 1, not 0.25.
        /// </summary>
        public static ConditionDef ResourceThreshold(
            ResourceType resource,
            ThresholdComparison comparison,
            float normalizedValue
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.ResourceThreshold,
                IntValue = (int)resource,
                IntValue2 = (int)comparison,
                FloatValue = Mathf.Clamp01(normalizedValue),
            };
        }

        /// <summary>
        /// The prefab name is hashed again at every evaluation, so it must be the status effect's
        /// prefab name. The tooltip shows tooltipValueKey if given, else the effect's m_name from
        /// ObjectDB, else the raw name.
        /// </summary>
        public static ConditionDef HasStatusEffect(
            string statusEffectPrefabName,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.HasStatusEffect,
                StringValue = statusEffectPrefabName,
                TooltipValueKey = tooltipValueKey,
            };
        }

        /// <summary>
        /// Forwards the enum as an int. Matching later compares that int with the skill type of the
        /// current weapon.
        /// </summary>
        public static ConditionDef EquippedSkillType(
            Skills.SkillType skill,
            string tooltipValueKey = null
        )
        {
            return EquippedSkillType((int)skill, tooltipValueKey);
        }

        /// <summary>
        /// Compared against the skill type in the shared data of GetCurrentWeapon. With no current
        /// weapon, or no shared data, the condition is false.
        /// </summary>
        public static ConditionDef EquippedSkillType(
            int skillTypeValue,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.EquippedSkillType,
                IntValue = skillTypeValue,
                TooltipValueKey = tooltipValueKey,
            };
        }

        /// <summary>
        /// The argument is a mask: several biomes can be OR-ed together, and the condition holds
        /// when the current biome shares any bit with it.
        /// </summary>
        public static ConditionDef Biome(
            Heightmap.Biome allowedBiomes,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.Biome,
                IntValue = (int)allowedBiomes,
                TooltipValueKey = tooltipValueKey,
            };
        }

        /// <summary>
        /// Compares the number of entries in the player's food list with count. For example,
        /// FilledFoodSlots(2, AtLeast) holds with two or more foods and fails with one.
        /// </summary>
        public static ConditionDef FilledFoodSlots(
            int count,
            IntegerComparison comparison = IntegerComparison.Exactly
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.FilledFoodSlots,
                IntValue = count,
                IntValue2 = (int)comparison,
            };
        }

        /// <summary>
        /// The state is re-read from Player on every fast tick rather than cached like the spatial
        /// conditions.
        /// </summary>
        public static ConditionDef CharacterState(
            CharacterStateType state,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.CharacterState,
                IntValue = (int)state,
                TooltipValueKey = tooltipValueKey,
            };
        }

        /// <summary>
        /// Matches building pieces only, comparing their prefab names case-insensitively. The
        /// radius is floored at 0, and a radius of 0 never triggers a scan, so such a condition
        /// stays false.
        /// </summary>
        public static ConditionDef NearbyPrefab(
            string prefabName,
            float radius,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.NearbyPrefab,
                StringValue = prefabName,
                FloatValue = Mathf.Max(0f, radius),
                TooltipValueKey = tooltipValueKey,
            };
        }

        /// <summary>
        /// Stores the type's assembly-qualified name so any copy can find the type again with
        /// Type.GetType. A radius of 0 disables the scan, so the condition stays false.
        /// </summary>
        public static ConditionDef NearbyComponent<T>(
            float radius,
            NearbyComponentScope scope = NearbyComponentScope.Pieces,
            string tooltipValueKey = null
        )
            where T : Component
        {
            return new ConditionDef
            {
                Type = ConditionType.NearbyComponent,
                StringValue = typeof(T).AssemblyQualifiedName,
                FloatValue = Mathf.Max(0f, radius),
                TooltipValueKey = tooltipValueKey,
                ComponentScope = scope,
            };
        }

        /// <summary>
        /// Null filters are not applied, and every non-null one must match. minCount is raised to
        /// at least 1. The faction is kept as a nullable int, and its presence is serialized as a
        /// separate flag.
        /// </summary>
        public static ConditionDef NearbyCharacter(
            float radius,
            CharacterRelation relation = CharacterRelation.Any,
            bool? requireTamed = null,
            bool? requireSummoned = null,
            Character.Faction? faction = null,
            string prefabName = null,
            int minCount = 1,
            string tooltipValueKey = null
        )
        {
            return new ConditionDef
            {
                Type = ConditionType.NearbyCharacter,
                FloatValue = Mathf.Max(0f, radius),
                Relation = relation,
                RequireTamed = requireTamed,
                RequireSummoned = requireSummoned,
                Faction = faction.HasValue ? (int?)faction.Value : null,
                StringValue = prefabName,
                MinCount = Mathf.Max(1, minCount),
                TooltipValueKey = tooltipValueKey,
            };
        }

        // ============================================================
        // SECTION 5: SHARED REGISTRY — IMPORTANT!!!
        // ============================================================

        /// <summary>
        /// Claims shared runtime ownership if no other mod has done so.
        /// </summary>
        private static void TryClaimSystemOwner()
        {
            // Another mod with this system has already claimed ownership.
            string existingOwner = AppDomain.CurrentDomain.GetData(SharedOwnerKey) as string;
            // Any non-blank owner string counts as claimed. Later copies never take over
            // ownership; they only compare API versions.
            if (!string.IsNullOrWhiteSpace(existingOwner))
            {
                ValidateSharedApiVersion();
                return;
            }

            // The owner also publishes its API version, which later copies compare against their
            // own in ValidateSharedApiVersion.
            AppDomain.CurrentDomain.SetData(SharedOwnerKey, OwnerModGUID);
            AppDomain.CurrentDomain.SetData(SharedApiVersionKey, ApiVersion);

            Log($"Claimed shared runtime ownership. API={ApiVersion}");
        }

        private static void ValidateSharedApiVersion()
        {
            object rawVersion = AppDomain.CurrentDomain.GetData(SharedApiVersionKey);

            // A missing or non-int version is ignored rather than treated as a mismatch.
            if (!(rawVersion is int sharedVersion))
                return;

            if (sharedVersion != ApiVersion)
            {
                LogWarning(
                    "ConditionalStatusEffectSystem API mismatch. " +
                    $"Shared={sharedVersion}, Local={ApiVersion}, Mod={OwnerModGUID}. " +
                    "Update all mods containing this shared system."
                );
            }
        }

        /// <summary>
        /// Compared ordinally with this copy's GUID. Two mods that set the same OwnerModGUID would
        /// therefore both report ownership and both run the runtime.
        /// </summary>
        private static bool IsSystemOwner()
        {
            string owner = AppDomain.CurrentDomain.GetData(SharedOwnerKey) as string;

            return owner != null &&
                   string.Equals(owner, OwnerModGUID, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses only framework types so the list can be cast back in every assembly that carries a
        /// copy of this class. The first caller creates and publishes an empty list, and every copy
        /// then appends to that same list in place.
        /// </summary>
        private static List<Dictionary<string, object>> GetSharedRuleRegistry()
        {
            var registry =
                AppDomain.CurrentDomain.GetData(SharedRulesKey)
                    as List<Dictionary<string, object>>;

            if (registry != null)
                return registry;

            registry = new List<Dictionary<string, object>>();
            AppDomain.CurrentDomain.SetData(SharedRulesKey, registry);

            return registry;
        }

        /// <summary>
        /// Returns 0 until the first registration bumps it, so the owner's initial -1 always
        /// differs.
        /// </summary>
        private static int GetSharedRevision()
        {
            object rawValue = AppDomain.CurrentDomain.GetData(SharedRevisionKey);

            if (!(rawValue is int revision))
                return 0;

            return revision;
        }

        /// <summary>
        /// Any change to the registry must be followed by this bump so the owner rebuilds on its
        /// next tick or tooltip request. It is a plain read, add and write of the slot.
        /// </summary>
        private static void IncrementSharedRevision()
        {
            int nextRevision = GetSharedRevision() + 1;

            AppDomain.CurrentDomain.SetData(
                SharedRevisionKey,
                nextRevision
            );
        }

        /// <summary>
        /// Appends this copy's rules to the shared list, skipping blank Ids and any Id already
        /// present from any copy, so the first registration of an Id wins. For example, if another
        /// mod already registered one of these Ids, only the others are added, and the revision is
        /// bumped once if at least one rule was added.
        /// </summary>
        private static void RegisterLocalDefinitionsIntoSharedRegistry()
        {
            List<ConditionalEffectDef> locals = BuildLocalDefinitions();
            List<Dictionary<string, object>> shared = GetSharedRuleRegistry();

            int added = 0;

            for (int i = 0; i < locals.Count; i++)
            {
                ConditionalEffectDef local = locals[i];

                if (local == null || string.IsNullOrWhiteSpace(local.Id))
                    continue;

                bool exists = false;

                for (int j = 0; j < shared.Count; j++)
                {
                    Dictionary<string, object> existing = shared[j];

                    if (existing == null)
                        continue;

                    if (TryGetString(existing, "Id", out string existingId) &&
                        string.Equals(
                            existingId,
                            local.Id,
                            StringComparison.Ordinal))
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                    continue;

                // The rule is stored as a dictionary rather than a ConditionalEffectDef, because
                // the same class in another assembly is a different type and would not cast.
                shared.Add(SerializeRule(local));
                added++;
            }

            if (added > 0)
            {
                IncrementSharedRevision();

                Log(
                    $"Registered {added} local rule(s). " +
                    $"Shared total={shared.Count}"
                );
            }
        }

        /// <summary>
        /// Null strings become empty strings, and each nullable field becomes a Has flag plus a
        /// value, so CompileCondition can restore null when the flag is false. Enums are stored as
        /// ints, thresholds and radii as float.
        /// </summary>
        private static Dictionary<string, object> SerializeRule(
            ConditionalEffectDef def
        )
        {
            var serialized = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["ApiVersion"] = ApiVersion,
                ["OwnerModGUID"] = OwnerModGUID,
                ["Id"] = def.Id ?? "",
                ["RequiredSE"] = def.RequiredSE ?? "",
                ["GrantedSE"] = def.GrantedSE ?? "",
                ["Mode"] = (int)def.Mode,
                ["ExclusiveGroup"] = def.ExclusiveGroup ?? "",
                ["Priority"] = def.Priority,
                ["ShowInTooltip"] = def.ShowInTooltip,
                ["ShowGrantedEffectName"] = def.ShowGrantedEffectName,
                ["ShowGrantedEffectTooltip"] = def.ShowGrantedEffectTooltip,
            };

            var conditions = new List<Dictionary<string, object>>();

            for (int i = 0; i < def.Conditions.Count; i++)
            {
                ConditionDef condition = def.Conditions[i];

                // Null conditions are dropped here, so the serialized indexes, and with them the
                // RuntimeKeys, count only the non-null conditions.
                if (condition == null)
                    continue;

                var serializedCondition =
                    new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["Type"] = (int)condition.Type,
                        ["IntValue"] = condition.IntValue,
                        ["IntValue2"] = condition.IntValue2,
                        ["FloatValue"] = condition.FloatValue,
                        ["StringValue"] = condition.StringValue ?? "",
                        ["StringValue2"] = condition.StringValue2 ?? "",
                        ["TooltipValueKey"] = condition.TooltipValueKey ?? "",
                        ["Relation"] = (int)condition.Relation,
                        ["HasRequireTamed"] = condition.RequireTamed.HasValue,
                        ["RequireTamed"] = condition.RequireTamed ?? false,
                        ["HasRequireSummoned"] = condition.RequireSummoned.HasValue,
                        ["RequireSummoned"] = condition.RequireSummoned ?? false,
                        ["HasFaction"] = condition.Faction.HasValue,
                        ["Faction"] = condition.Faction ?? 0,
                        ["MinCount"] = condition.MinCount,
                        ["ComponentScope"] = (int)condition.ComponentScope,
                    };

                conditions.Add(serializedCondition);
            }

            serialized["Conditions"] = conditions;

            return serialized;
        }

        // ============================================================
        // SECTION 6: RUNTIME (Shared)
        // ============================================================

        private static void EnsureRuntimeDefinitionsCurrent()
        {
            // Non-owners never compile, so their lookups stay empty.
            if (!IsSystemOwner())
                return;

            // Status effects are resolved through ObjectDB, so nothing is compiled until it
            // exists. Until then the previous lookups, if any, stay in use.
            if (ObjectDB.instance == null)
                return;

            int revision = GetSharedRevision();

            // A new ObjectDB instance forces a rebuild even at the same revision, because compiled
            // rules hold StatusEffect references taken from the instance they were resolved
            // against.
            if (_lastResolvedRevision == revision &&
                _resolvedObjectDb == ObjectDB.instance)
            {
                return;
            }

            RebuildCompiledRegistry(revision);
        }

        /// <summary>
        /// Rebuilds all four lookups from scratch, in registry order. Rules that fail to compile
        /// are only logged and left out; they are tried again on the next rebuild.
        /// </summary>
        private static void RebuildCompiledRegistry(int revision)
        {
            CompiledRules.Clear();
            RulesByRequiredSE.Clear();
            RulesByTooltipSE.Clear();
            RulesById.Clear();

            List<Dictionary<string, object>> rawRules = GetSharedRuleRegistry();

            for (int i = 0; i < rawRules.Count; i++)
            {
                CompiledRule compiled = CompileRule(rawRules[i], i);

                if (compiled == null)
                    continue;

                CompiledRules.Add(compiled);
                RulesById[compiled.Id] = compiled;

                if (!RulesByRequiredSE.TryGetValue(
                        compiled.RequiredSEHash,
                        out List<CompiledRule> requiredBucket))
                {
                    requiredBucket = new List<CompiledRule>();
                    RulesByRequiredSE[compiled.RequiredSEHash] = requiredBucket;
                }

                requiredBucket.Add(compiled);

                // Only rules that opt in are indexed for tooltips. All compiled rules run
                // regardless.
                if (compiled.ShowInTooltip)
                {
                    if (!RulesByTooltipSE.TryGetValue(
                            compiled.RequiredSEHash,
                            out List<CompiledRule> tooltipBucket))
                    {
                        tooltipBucket = new List<CompiledRule>();
                        RulesByTooltipSE[compiled.RequiredSEHash] = tooltipBucket;
                    }

                    tooltipBucket.Add(compiled);
                }
            }

            // Recorded only after the loop, so a rebuild that throws midway is retried on the next
            // call.
            _lastResolvedRevision = revision;
            _resolvedObjectDb = ObjectDB.instance;

            Log(
                $"Rebuilt compiled registry. Valid rules={CompiledRules.Count}, " +
                $"Revision={revision}"
            );
        }

        /// <summary>
        /// Turns one raw dictionary into a CompiledRule. It returns null when Id, RequiredSE or
        /// GrantedSE is blank, or when either effect is missing from ObjectDB. Missing optional
        /// keys fall back to the same defaults as ConditionalEffectDef's fields, for example
        /// ShowInTooltip true.
        /// </summary>
        private static CompiledRule CompileRule(
            Dictionary<string, object> raw,
            int rawIndex
        )
        {
            if (raw == null)
                return null;

            if (!TryGetString(raw, "Id", out string id) ||
                string.IsNullOrWhiteSpace(id))
            {
                LogWarning($"Skipped raw rule #{rawIndex}: missing Id.");
                return null;
            }

            if (!TryGetString(raw, "RequiredSE", out string requiredSEName) ||
                string.IsNullOrWhiteSpace(requiredSEName))
            {
                LogWarning($"Skipped rule '{id}': missing RequiredSE.");
                return null;
            }

            if (!TryGetString(raw, "GrantedSE", out string grantedSEName) ||
                string.IsNullOrWhiteSpace(grantedSEName))
            {
                LogWarning($"Skipped rule '{id}': missing GrantedSE.");
                return null;
            }

            // These hashes are the ids SEMan uses for every presence check, add and remove. The
            // names themselves are not kept.
            int requiredSEHash = requiredSEName.GetStableHashCode();
            int grantedSEHash = grantedSEName.GetStableHashCode();

            StatusEffect requiredSE = ObjectDB.instance.GetStatusEffect(requiredSEHash);
            StatusEffect grantedSE = ObjectDB.instance.GetStatusEffect(grantedSEHash);

            if (requiredSE == null)
            {
                LogWarning(
                    $"Skipped rule '{id}': RequiredSE '{requiredSEName}' " +
                    "not found in ObjectDB.");

                return null;
            }

            if (grantedSE == null)
            {
                LogWarning(
                    $"Skipped rule '{id}': GrantedSE '{grantedSEName}' " +
                    "not found in ObjectDB.");

                return null;
            }

            // GrantedSEPrefab is used only for tooltip text; activation works by hash.
            var compiled = new CompiledRule
            {
                Id = id,
                RequiredSEHash = requiredSEHash,
                GrantedSEHash = grantedSEHash,
                GrantedSEPrefab = grantedSE,
                Mode = (ConditionMode)GetInt(raw, "Mode", 0),
                ExclusiveGroup = GetString(raw, "ExclusiveGroup", ""),
                Priority = GetInt(raw, "Priority", 0),
                ShowInTooltip = GetBool(raw, "ShowInTooltip", true),
                ShowGrantedEffectName = GetBool(raw, "ShowGrantedEffectName", false),
                ShowGrantedEffectTooltip =
                    GetBool(raw, "ShowGrantedEffectTooltip", true),
            };

            // A rule with no Conditions key, or a value of another type, compiles with no
            // conditions. Such a rule holds whenever its required effect is present.
            if (raw.TryGetValue("Conditions", out object rawConditionsObject) &&
                rawConditionsObject is List<Dictionary<string, object>> rawConditions)
            {
                for (int i = 0; i < rawConditions.Count; i++)
                {
                    ConditionDef condition = CompileCondition(rawConditions[i], id, i);

                    if (condition == null)
                        continue;

                    compiled.Conditions.Add(condition);

                    // Set once here so the spatial pass can skip rules that have no nearby checks.
                    if (IsSpatialCondition(condition.Type))
                        compiled.HasSpatialCondition = true;
                }
            }

            return compiled;
        }

        /// <summary>
        /// Rebuilds a ConditionDef from the raw values. RuntimeKey is the rule Id plus the
        /// condition index, for example RuleID("SailorNearShip") + "#C0". That key indexes each
        /// player's spatial cache, and it stays the same across rebuilds because it depends only on
        /// the Id and the index.
        /// </summary>
        private static ConditionDef CompileCondition(
            Dictionary<string, object> raw,
            string ruleId,
            int index
        )
        {
            if (raw == null)
                return null;

            var condition = new ConditionDef
            {
                Type = (ConditionType)GetInt(raw, "Type", 0),
                IntValue = GetInt(raw, "IntValue", 0),
                IntValue2 = GetInt(raw, "IntValue2", 0),
                FloatValue = GetFloat(raw, "FloatValue", 0f),
                StringValue = GetString(raw, "StringValue", ""),
                StringValue2 = GetString(raw, "StringValue2", ""),
                TooltipValueKey = GetString(raw, "TooltipValueKey", ""),
                Relation = (CharacterRelation)GetInt(raw, "Relation", 0),
                MinCount = Mathf.Max(1, GetInt(raw, "MinCount", 1)),
                ComponentScope =
                    (NearbyComponentScope)GetInt(raw, "ComponentScope", 0),
                RuntimeKey = $"{ruleId}#C{index}",
            };

            // Without the Has flag the filter stays null, meaning no filter, even though a false
            // value was stored.
            if (GetBool(raw, "HasRequireTamed", false))
            {
                condition.RequireTamed =
                    GetBool(raw, "RequireTamed", false);
            }

            if (GetBool(raw, "HasRequireSummoned", false))
            {
                condition.RequireSummoned =
                    GetBool(raw, "RequireSummoned", false);
            }

            if (GetBool(raw, "HasFaction", false))
            {
                condition.Faction =
                    GetInt(raw, "Faction", 0);
            }

            return condition;
        }

        /// <summary>
        /// These three types are answered from the cached scan results instead of being evaluated
        /// on every fast tick.
        /// </summary>
        private static bool IsSpatialCondition(ConditionType type)
        {
            return type == ConditionType.NearbyPrefab ||
                   type == ConditionType.NearbyComponent ||
                   type == ConditionType.NearbyCharacter;
        }

        // Per-player

        private static PlayerRuntimeState GetRuntimeState(Player player)
        {
            return RuntimeStates.GetOrCreateValue(player);
        }

        /// <summary>
        /// The order matters. Stale activations are dropped first, and spatial results are
        /// refreshed only when due. Then rules are evaluated, and finally any granted effect that
        /// vanished while still provided is re-added.
        /// </summary>
        private static void RuntimeTick(Player player)
        {
            if (player == null)
                return;

            EnsureRuntimeDefinitionsCurrent();

            // Returns before any per-player state is created when no rule compiled.
            if (CompiledRules.Count == 0)
                return;

            // Rules are evaluated against this SEMan. Without one nothing runs and no state is
            // created.
            SEMan seman = player.GetSEMan();

            if (seman == null)
                return;

            PlayerRuntimeState state = GetRuntimeState(player);

            // Time.time is game time. Ticks before NextFastCheck return without touching any rule.
            float now = Time.time;

            if (now < state.NextFastCheck)
                return;

            state.NextFastCheck = now + FastCheckInterval;

            CleanupRulesWithoutActivator(seman, state);

            // The spatial refresh sits inside the fast tick, so it actually runs on the first fast
            // tick at or after the spatial deadline.
            if (now >= state.NextSpatialCheck)
            {
                state.NextSpatialCheck = now + SpatialCheckInterval;
                RefreshSpatialConditionCache(player, seman, state);
            }

            EvaluateAllRules(player, seman, state);
            EnsureProvidedEffectsStillExist(seman, state);
        }

        /// <summary>
        /// Deactivates each active rule whose required effect is gone or whose Id is no longer
        /// compiled. The Ids are collected first because ActiveRules cannot change during
        /// enumeration.
        /// </summary>
        private static void CleanupRulesWithoutActivator(
            SEMan seman,
            PlayerRuntimeState state
        )
        {
            if (state.ActiveRules.Count == 0)
                return;

            List<string> invalidIds = null;

            foreach (KeyValuePair<string, int> pair in state.ActiveRules)
            {
                if (!RulesById.TryGetValue(pair.Key, out CompiledRule rule))
                {
                    invalidIds ??= new List<string>();
                    invalidIds.Add(pair.Key);
                    continue;
                }

                if (!seman.HaveStatusEffect(rule.RequiredSEHash))
                {
                    invalidIds ??= new List<string>();
                    invalidIds.Add(pair.Key);
                }
            }

            if (invalidIds == null)
                return;

            for (int i = 0; i < invalidIds.Count; i++)
            {
                string ruleId = invalidIds[i];

                if (RulesById.TryGetValue(ruleId, out CompiledRule rule))
                {
                    DeactivateRule(seman, state, rule);
                    continue;
                }

                // Stale Ids have no CompiledRule, so the granted hash stored at activation is used
                // to release the effect.
                if (state.ActiveRules.TryGetValue(
                        ruleId,
                        out int grantedHash))
                {
                    state.ActiveRules.Remove(ruleId);
                    ReleaseGrantedEffect(seman, state, grantedHash);
                }
            }
        }

        /// <summary>
        /// Works in three steps. First, among rules whose required effect is present, it finds the
        /// largest radius needed for pieces, characters and Scene colliders. Next, it scans once
        /// per kind with that radius into the player's buffers. Last, it evaluates each spatial
        /// condition against those shared buffers and caches the result by RuntimeKey.
        /// </summary>
        private static void RefreshSpatialConditionCache(
            Player player,
            SEMan seman,
            PlayerRuntimeState state
        )
        {
            // The radii are recomputed from zero on each refresh, so a rule that lost its required
            // effect no longer widens the scan.
            state.PieceScanRadius = 0f;
            state.CharacterScanRadius = 0f;
            state.SceneScanRadius = 0f;

            bool needsPieces = false;
            bool needsCharacters = false;
            bool needsColliders = false;

            for (int i = 0; i < CompiledRules.Count; i++)
            {
                CompiledRule rule = CompiledRules[i];

                if (!rule.HasSpatialCondition)
                    continue;

                if (!seman.HaveStatusEffect(rule.RequiredSEHash))
                    continue;

                for (int j = 0; j < rule.Conditions.Count; j++)
                {
                    ConditionDef condition = rule.Conditions[j];

                    switch (condition.Type)
                    {
                        case ConditionType.NearbyPrefab:
                            needsPieces = true;
                            // For example, conditions at 25 and at 10 give a piece scan of 25. The
                            // 10-unit condition later filters the same buffer by its own radius.
                            state.PieceScanRadius = Mathf.Max(
                                state.PieceScanRadius,
                                condition.FloatValue
                            );
                            break;

                        case ConditionType.NearbyComponent:
                            if (condition.ComponentScope == NearbyComponentScope.Pieces)
                            {
                                needsPieces = true;
                                state.PieceScanRadius = Mathf.Max(
                                    state.PieceScanRadius,
                                    condition.FloatValue
                                );
                            }
                            else
                            {
                                needsColliders = true;
                                state.SceneScanRadius = Mathf.Max(
                                    state.SceneScanRadius,
                                    condition.FloatValue
                                );
                            }

                            break;

                        case ConditionType.NearbyCharacter:
                            needsCharacters = true;
                            state.CharacterScanRadius = Mathf.Max(
                                state.CharacterScanRadius,
                                condition.FloatValue
                            );
                            break;
                    }
                }
            }

            Vector3 center = player.transform.position;

            // The buffers are cleared even when no scan is needed, so conditions never see objects
            // from an earlier refresh.
            state.PieceBuffer.Clear();

            if (needsPieces && state.PieceScanRadius > 0.0f)
            {
                Piece.GetAllPiecesInRadius(
                    center,
                    state.PieceScanRadius,
                    state.PieceBuffer
                );
            }

            state.CharacterBuffer.Clear();

            if (needsCharacters && state.CharacterScanRadius > 0.0f)
            {
                Character.GetCharactersInRange(
                    center,
                    state.CharacterScanRadius,
                    state.CharacterBuffer
                );
            }

            state.ColliderCount = 0;

            if (needsColliders && state.SceneScanRadius > 0.0f)
            {
                // Physics.AllLayers with QueryTriggerInteraction.Collide includes trigger
                // colliders on every layer.
                state.ColliderCount = Physics.OverlapSphereNonAlloc(
                    center,
                    state.SceneScanRadius,
                    state.ColliderBuffer,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Collide
                );

                // A full buffer means more colliders may have been in range than were returned, so
                // Scene checks can miss objects.
                if (state.ColliderCount >= state.ColliderBuffer.Length)
                {
                    LogWarning(
                        $"Generic nearby collider buffer filled " +
                        $"({state.ColliderBuffer.Length}). " +
                        "Some Scene-scope component checks may miss objects."
                    );
                }
            }

            for (int i = 0; i < CompiledRules.Count; i++)
            {
                CompiledRule rule = CompiledRules[i];

                if (!rule.HasSpatialCondition)
                    continue;

                if (!seman.HaveStatusEffect(rule.RequiredSEHash))
                    continue;

                for (int j = 0; j < rule.Conditions.Count; j++)
                {
                    ConditionDef condition = rule.Conditions[j];

                    if (!IsSpatialCondition(condition.Type))
                        continue;

                    // Results are written only for rules whose required effect is present. Other
                    // rules keep their last cached value until EvaluateAllRules removes it.
                    bool result = EvaluateSpatialCondition(
                        player,
                        state,
                        condition
                    );

                    state.SpatialConditionResults[
                        condition.RuntimeKey
                    ] = result;
                }
            }
        }

        /// <summary>
        /// Pass 1 evaluates every rule whose required effect is present and keeps, within each
        /// ExclusiveGroup, the passing rule with the highest Priority. Pass 2 then brings
        /// ActiveRules in line with those results. For example, if rules A (priority 1) and B
        /// (priority 5) share a group and both pass, only B is active, and A is deactivated if it
        /// was on.
        /// </summary>
        private static void EvaluateAllRules(
            Player player,
            SEMan seman,
            PlayerRuntimeState state
        )
        {
            var baseResults =
                new Dictionary<string, bool>(StringComparer.Ordinal);

            var winners =
                new Dictionary<string, CompiledRule>(StringComparer.Ordinal);

            // Pass 1: evaluate raw conditions and choose one winner per group.

            for (int i = 0; i < CompiledRules.Count; i++)
            {
                CompiledRule rule = CompiledRules[i];

                if (!seman.HaveStatusEffect(rule.RequiredSEHash))
                {
                    // A false result here makes pass 2 deactivate the rule if it is active.
                    baseResults[rule.Id] = false;
                    // The rule's cached scan results are dropped with its effect, so an outdated
                    // result is not used when the effect comes back before the next scan.
                    for (int j = 0; j < rule.Conditions.Count; j++)
                        state.SpatialConditionResults.Remove(rule.Conditions[j].RuntimeKey);
                    continue;
                }

                bool result = EvaluateRuleConditions(
                    player,
                    seman,
                    state,
                    rule
                );

                baseResults[rule.Id] = result;

                // Rules without a group never compete; pass 2 uses their own result directly.
                if (!result ||
                    string.IsNullOrEmpty(rule.ExclusiveGroup))
                {
                    continue;
                }

                // The first passing rule in a group becomes its winner. A later rule replaces it
                // only with a strictly higher Priority, so ties go to the rule earlier in
                // CompiledRules.
                if (!winners.TryGetValue(
                        rule.ExclusiveGroup,
                        out CompiledRule currentWinner)
                    || rule.Priority > currentWinner.Priority)
                {
                    winners[rule.ExclusiveGroup] = rule;
                }
            }

            // Pass 2: activate/deactivate.

            for (int i = 0; i < CompiledRules.Count; i++)
            {
                CompiledRule rule = CompiledRules[i];

                bool shouldBeActive =
                    baseResults.TryGetValue(rule.Id, out bool baseResult) &&
                    baseResult;

                if (shouldBeActive &&
                    !string.IsNullOrEmpty(rule.ExclusiveGroup))
                {
                    // Inside a group only the winner stays true. Comparing references is enough
                    // because winners holds the same CompiledRule objects.
                    shouldBeActive =
                        winners.TryGetValue(
                            rule.ExclusiveGroup,
                            out CompiledRule winner
                        ) &&
                        ReferenceEquals(winner, rule);
                }

                bool isActive =
                    state.ActiveRules.ContainsKey(rule.Id);

                // Only changes are applied, so a rule that stays active does not re-add or
                // re-count its effect each tick.
                if (shouldBeActive && !isActive)
                {
                    ActivateRule(seman, state, rule);
                }
                else if (!shouldBeActive && isActive)
                {
                    DeactivateRule(seman, state, rule);
                }
            }

            // Cleanup unknown active rules.

            if (state.ActiveRules.Count > RulesById.Count)
            {
                // Every known active Id is also a key of RulesById, so more active entries than
                // known rules means at least one Id is unknown. Those entries are released through
                // their stored hash.
                List<string> unknownIds = null;

                foreach (KeyValuePair<string, int> pair in state.ActiveRules)
                {
                    if (!RulesById.ContainsKey(pair.Key))
                    {
                        unknownIds ??= new List<string>();
                        unknownIds.Add(pair.Key);
                    }
                }

                if (unknownIds != null)
                {
                    for (int i = 0; i < unknownIds.Count; i++)
                    {
                        string id = unknownIds[i];

                        if (state.ActiveRules.TryGetValue(
                                id,
                                out int grantedHash))
                        {
                            state.ActiveRules.Remove(id);
                            ReleaseGrantedEffect(seman, state, grantedHash);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty condition list always passes. All stops at the first false condition; any other
        /// Mode stops at the first true one.
        /// </summary>
        private static bool EvaluateRuleConditions(
            Player player,
            SEMan seman,
            PlayerRuntimeState state,
            CompiledRule rule
        )
        {
            if (rule.Conditions.Count == 0)
                return true;

            if (rule.Mode == ConditionMode.All)
            {
                for (int i = 0; i < rule.Conditions.Count; i++)
                {
                    if (!EvaluateCondition(
                            player,
                            seman,
                            state,
                            rule.Conditions[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            for (int i = 0; i < rule.Conditions.Count; i++)
            {
                if (EvaluateCondition(
                        player,
                        seman,
                        state,
                        rule.Conditions[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool EvaluateCondition(
            Player player,
            SEMan seman,
            PlayerRuntimeState state,
            ConditionDef condition
        )
        {
            if (IsSpatialCondition(condition.Type))
            {
                // A spatial condition with no cached result, such as before the first scan after
                // its required effect appears, counts as false.
                return state.SpatialConditionResults.TryGetValue(
                    condition.RuntimeKey,
                    out bool cachedResult
                ) && cachedResult;
            }

            switch (condition.Type)
            {
                case ConditionType.ResourceThreshold:
                    return EvaluateResourceThreshold(player, condition);

                case ConditionType.HasStatusEffect:
                    // Hashes the prefab name on every check and asks SEMan directly. Any source of
                    // that effect counts, including one granted by another rule.
                    return seman.HaveStatusEffect(
                        condition.StringValue.GetStableHashCode()
                    );

                case ConditionType.EquippedSkillType:
                    return EvaluateEquippedSkill(
                        player,
                        condition.IntValue
                    );

                case ConditionType.Biome:
                    return EvaluateBiome(
                        player,
                        condition.IntValue
                    );

                case ConditionType.FilledFoodSlots:
                    return EvaluateFoodSlots(player, condition);

                case ConditionType.CharacterState:
                    return EvaluateCharacterState(player, condition);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the current fraction of maximum with the stored threshold using strict
        /// inequalities. Neither Below nor Above holds at the threshold itself.
        /// </summary>
        private static bool EvaluateResourceThreshold(
            Player player,
            ConditionDef condition
        )
        {
            ResourceType resource = (ResourceType)condition.IntValue;
            ThresholdComparison comparison =
                (ThresholdComparison)condition.IntValue2;

            float current;

            switch (resource)
            {
                case ResourceType.Health:
                    current = player.GetHealthPercentage();
                    break;

                case ResourceType.Stamina:
                    current = player.GetStaminaPercentage();
                    break;

                case ResourceType.Eitr:
                    // A player without eitr counts as 0, so Below with any positive threshold
                    // holds and Above never does.
                    if (player.GetMaxEitr() <= 0f)
                        current = 0f;
                    else
                        current = player.GetEitrPercentage();
                    break;

                default:
                    return false;
            }

            float threshold = condition.FloatValue;

            // Any comparison value other than Below is treated as Above.
            return comparison == ThresholdComparison.Below
                ? current < threshold
                : current > threshold;
        }

        private static bool EvaluateEquippedSkill(
            Player player,
            int skillValue
        )
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();

            if (weapon == null || weapon.m_shared == null)
                return false;

            return (int)weapon.m_shared.m_skillType == skillValue;
        }

        private static bool EvaluateBiome(
            Player player,
            int allowedBiomeMask
        )
        {
            // For example, a mask of Meadows | BlackForest holds in either biome, and a mask of 0
            // never holds.
            return (
                (int)player.GetCurrentBiome() &
                allowedBiomeMask
            ) != 0;
        }

        private static bool EvaluateFoodSlots(
            Player player,
            ConditionDef condition
        )
        {
            List<Player.Food> foods = player.GetFoods();
            // A null food list counts as zero foods.
            int count = foods != null ? foods.Count : 0;
            int required = condition.IntValue;

            switch ((IntegerComparison)condition.IntValue2)
            {
                case IntegerComparison.Exactly:
                    return count == required;

                case IntegerComparison.AtLeast:
                    return count >= required;

                case IntegerComparison.AtMost:
                    return count <= required;

                default:
                    return false;
            }
        }

        private static bool EvaluateCharacterState(
            Player player,
            ConditionDef condition
        )
        {
            switch ((CharacterStateType)condition.IntValue)
            {
                case CharacterStateType.Running:
                    return player.IsRunning();

                case CharacterStateType.Sneaking:
                    return player.IsSneaking();

                case CharacterStateType.Swimming:
                    return player.IsSwimming();

                case CharacterStateType.Blocking:
                    return player.IsBlocking();

                case CharacterStateType.Encumbered:
                    return player.IsEncumbered();

                case CharacterStateType.KnockedBack:
                    return player.IsKnockedBack();

                case CharacterStateType.WallRunning:
                    return player.IsWallRunning();

                default:
                    return false;
            }
        }

        private static bool EvaluateSpatialCondition(
            Player player,
            PlayerRuntimeState state,
            ConditionDef condition
        )
        {
            switch (condition.Type)
            {
                case ConditionType.NearbyPrefab:
                    return EvaluateNearbyPrefab(
                        player,
                        state,
                        condition
                    );

                case ConditionType.NearbyComponent:
                    return EvaluateNearbyComponent(
                        player,
                        state,
                        condition
                    );

                case ConditionType.NearbyCharacter:
                    return EvaluateNearbyCharacter(
                        player,
                        state,
                        condition
                    );

                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks the shared piece buffer, which may have been gathered with a larger radius, so
        /// each piece is filtered by this condition's own radius. A piece exactly at the radius is
        /// excluded. Names are compared as prefab names derived from each object's name, ignoring
        /// case.
        /// </summary>
        private static bool EvaluateNearbyPrefab(
            Player player,
            PlayerRuntimeState state,
            ConditionDef condition
        )
        {
            if (string.IsNullOrWhiteSpace(condition.StringValue))
                return false;

            float radiusSq =
                condition.FloatValue *
                condition.FloatValue;

            Vector3 center = player.transform.position;

            for (int i = 0; i < state.PieceBuffer.Count; i++)
            {
                Piece piece = state.PieceBuffer[i];

                if (piece == null)
                    continue;

                if (Utils.DistanceSqr(
                        piece.transform.position,
                        center
                    ) >= radiusSq)
                {
                    continue;
                }

                if (!string.Equals(
                        Utils.GetPrefabName(
                            piece.gameObject.name
                        ),
                        condition.StringValue,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool EvaluateNearbyComponent(
            Player player,
            PlayerRuntimeState state,
            ConditionDef condition
        )
        {
            if (string.IsNullOrWhiteSpace(condition.StringValue))
                return false;

            // The type is resolved from its assembly-qualified name on every call. If it can't be
            // loaded or is not a Component, the condition is false.
            Type componentType = Type.GetType(
                condition.StringValue,
                throwOnError: false
            );

            if (componentType == null ||
                !typeof(Component).IsAssignableFrom(componentType))
            {
                return false;
            }

            float radiusSq =
                condition.FloatValue *
                condition.FloatValue;

            Vector3 center = player.transform.position;

            if (condition.ComponentScope ==
                NearbyComponentScope.Pieces)
            {
                for (int i = 0; i < state.PieceBuffer.Count; i++)
                {
                    Piece piece = state.PieceBuffer[i];

                    if (piece == null)
                        continue;

                    if (Utils.DistanceSqr(
                            piece.transform.position,
                            center
                        ) >= radiusSq)
                    {
                        continue;
                    }

                    // A match on the piece, any ancestor or any descendant counts, so a component
                    // on the piece's parent object is found too.
                    if (piece.GetComponent(componentType) != null ||
                        piece.GetComponentInParent(componentType) != null ||
                        piece.GetComponentInChildren(componentType) != null)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Clamps the loop to the array length in case the stored count is larger.
            int count = Mathf.Min(
                state.ColliderCount,
                state.ColliderBuffer.Length
            );

            for (int i = 0; i < count; i++)
            {
                Collider collider = state.ColliderBuffer[i];

                if (collider == null)
                    continue;

                Transform transform = collider.transform;

                if (transform == null)
                    continue;

                // Distance is measured from each collider's transform position, not from its
                // closest point, so a large collider whose origin lies beyond the radius is
                // skipped.
                if (Utils.DistanceSqr(
                        transform.position,
                        center
                    ) >= radiusSq)
                {
                    continue;
                }

                if (collider.GetComponent(componentType) != null ||
                    collider.GetComponentInParent(componentType) != null ||
                    collider.GetComponentInChildren(componentType) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts characters that pass every filter in turn: distance, relation, faction, tamed,
        /// summoned and prefab name. It returns true as soon as MinCount is reached, so with
        /// MinCount 3, two matching enemies in range give false. The player itself is never
        /// counted.
        /// </summary>
        private static bool EvaluateNearbyCharacter(
            Player player,
            PlayerRuntimeState state,
            ConditionDef condition
        )
        {
            int matchingCount = 0;

            float radiusSq =
                condition.FloatValue *
                condition.FloatValue;

            Vector3 center = player.transform.position;

            for (int i = 0; i < state.CharacterBuffer.Count; i++)
            {
                Character other = state.CharacterBuffer[i];

                if (other == null || other == player)
                    continue;

                if (Utils.DistanceSqr(
                        other.transform.position,
                        center
                    ) >= radiusSq)
                {
                    continue;
                }

                if (!PassesCharacterRelation(
                        player,
                        other,
                        condition.Relation))
                {
                    continue;
                }

                // The faction is compared by the enum's int value.
                if (condition.Faction.HasValue &&
                    (int)other.GetFaction() != condition.Faction.Value)
                {
                    continue;
                }

                if (condition.RequireTamed.HasValue &&
                    other.IsTamed() != condition.RequireTamed.Value)
                {
                    continue;
                }

                if (condition.RequireSummoned.HasValue &&
                    IsSummonedCharacter(other) !=
                    condition.RequireSummoned.Value)
                {
                    continue;
                }

                // An empty prefab name means no name filter is applied.
                if (!string.IsNullOrWhiteSpace(condition.StringValue))
                {
                    bool prefabMatches = string.Equals(
                        Utils.GetPrefabName(
                            other.gameObject.name
                        ),
                        condition.StringValue,
                        StringComparison.OrdinalIgnoreCase
                    );

                    if (!prefabMatches)
                        continue;
                }

                matchingCount++;

                // Returns early, so characters after the MinCount-th match are not examined.
                if (matchingCount >= condition.MinCount)
                    return true;
            }

            return false;
        }

        private static bool PassesCharacterRelation(
            Player player,
            Character target,
            CharacterRelation relation
        )
        {
            if (relation == CharacterRelation.Any)
                return true;

            // IsEnemy is asked with the player as the first argument and the other character as
            // the second.
            bool targetIsEnemy = BaseAI.IsEnemy(
                player,
                target
            );

            if (relation == CharacterRelation.Enemy)
                return targetIsEnemy;

            return !targetIsEnemy;
        }
        
        // A summon is a tameable with an unsummon distance.

        private static bool IsSummonedCharacter(Character target)
        {
            if (target == null)
                return false;

            Tameable tameable = target.GetComponent<Tameable>();

            return tameable != null &&
                   tameable.m_unsummonDistance > 0f;
        }

        // Activation Applications

        private static void ActivateRule(
            SEMan seman,
            PlayerRuntimeState state,
            CompiledRule rule
        )
        {
            // This guard keeps a second activation from adding another provider count for the same
            // rule.
            if (state.ActiveRules.ContainsKey(rule.Id))
                return;

            // The granted hash is stored with the Id so the effect can be released even after the
            // rule stops compiling.
            state.ActiveRules[rule.Id] = rule.GrantedSEHash;

            AcquireGrantedEffect(
                seman,
                state,
                rule.GrantedSEHash
            );

            Log(
                $"Activated rule '{rule.Id}'. " +
                $"Granted={rule.GrantedSEHash}"
            );
        }

        private static void DeactivateRule(
            SEMan seman,
            PlayerRuntimeState state,
            CompiledRule rule
        )
        {
            // Remove fails for a rule that was not active, so a repeated deactivation cannot
            // release a provider twice.
            if (!state.ActiveRules.Remove(rule.Id))
                return;

            ReleaseGrantedEffect(
                seman,
                state,
                rule.GrantedSEHash
            );

            Log(
                $"Deactivated rule '{rule.Id}'. " +
                $"Granted={rule.GrantedSEHash}"
            );
        }

        /// <summary>
        /// Reference-counts each granted effect per player. When the first provider arrives it
        /// records whether the effect was already present, and only an effect this code adds is
        /// marked WeAdded. For example, if the effect came from elsewhere, two rules granting it
        /// both count as providers, but neither will ever remove it.
        /// </summary>
        private static void AcquireGrantedEffect(
            SEMan seman,
            PlayerRuntimeState state,
            int grantedHash
        )
        {
            if (!state.GrantedEffects.TryGetValue(
                    grantedHash,
                    out GrantedEffectState grantedState))
            {
                grantedState = new GrantedEffectState();
                state.GrantedEffects[grantedHash] = grantedState;
            }

            // Presence is checked only when the first provider arrives; later providers just
            // increment the count.
            if (grantedState.Providers == 0)
            {
                bool preexisting =
                    seman.HaveStatusEffect(grantedHash);

                grantedState.WasPreexisting = preexisting;
                grantedState.WeAdded = false;

                if (!preexisting)
                {
                    StatusEffect addedOrExisting =
                        seman.AddStatusEffect(
                            grantedHash,
                            false,
                            0,
                            0f,
                            -1
                        );

                    // The add counts as ours if it returned an effect or if the effect is now
                    // present.
                    if (addedOrExisting != null ||
                        seman.HaveStatusEffect(grantedHash))
                    {
                        grantedState.WeAdded = true;
                    }
                }
            }

            grantedState.Providers++;
        }

        private static void ReleaseGrantedEffect(
            SEMan seman,
            PlayerRuntimeState state,
            int grantedHash
        )
        {
            if (!state.GrantedEffects.TryGetValue(
                    grantedHash,
                    out GrantedEffectState grantedState))
            {
                return;
            }

            // Floored at zero. The effect is only considered for removal once the last provider
            // releases it.
            grantedState.Providers = Mathf.Max(
                0,
                grantedState.Providers - 1
            );

            if (grantedState.Providers > 0)
                return;

            // Removed only if this code added it, so an effect the player had from another source
            // survives deactivation.
            if (grantedState.WeAdded &&
                seman.HaveStatusEffect(grantedHash))
            {
                seman.RemoveStatusEffect(
                    grantedHash,
                    false
                );
            }

            // The entry is dropped so the next acquisition checks again whether the effect is
            // already present.
            state.GrantedEffects.Remove(grantedHash);
        }

        /// <summary>
        /// Re-adds any granted effect that still has providers but is no longer on the player, for
        /// example after it expired or was removed elsewhere. It then marks the effect as added by
        /// this code, so the last release removes it.
        /// </summary>
        private static void EnsureProvidedEffectsStillExist(
            SEMan seman,
            PlayerRuntimeState state
        )
        {
            if (state.GrantedEffects.Count == 0)
                return;

            foreach (KeyValuePair<int, GrantedEffectState> pair in
                     state.GrantedEffects)
            {
                int hash = pair.Key;
                GrantedEffectState grantedState = pair.Value;

                if (grantedState.Providers <= 0)
                    continue;

                if (seman.HaveStatusEffect(hash))
                    continue;

                StatusEffect addedOrExisting =
                    seman.AddStatusEffect(
                        hash,
                        false,
                        0,
                        0f,
                        -1
                    );

                if (addedOrExisting != null ||
                    seman.HaveStatusEffect(hash))
                {
                    grantedState.WeAdded = true;
                    grantedState.WasPreexisting = false;
                }
            }
        }

        /// <summary>
        /// Called on player death so conditional effects do not survive the
        /// world reset.
        /// </summary>
        private static void CleanupAllConditionalEffects(Player player)
        {
            if (player == null)
                return;

            PlayerRuntimeState state = GetRuntimeState(player);
            SEMan seman = player.GetSEMan();

            if (seman == null)
                return;

            // The Ids are copied because deactivation removes entries from ActiveRules during the
            // loop.
            var activeRuleIds = new List<string>(
                state.ActiveRules.Keys
            );

            for (int i = 0; i < activeRuleIds.Count; i++)
            {
                string ruleId = activeRuleIds[i];

                if (RulesById.TryGetValue(ruleId, out CompiledRule rule))
                {
                    DeactivateRule(seman, state, rule);
                    continue;
                }

                if (state.ActiveRules.TryGetValue(
                        ruleId,
                        out int grantedHash))
                {
                    state.ActiveRules.Remove(ruleId);
                    ReleaseGrantedEffect(seman, state, grantedHash);
                }
            }

            // Spatial results are dropped, so after a respawn every spatial condition reads false
            // until the first scan.
            state.SpatialConditionResults.Clear();
        }

        // ============================================================
        // SECTION 7: TOOLTIP
        // ============================================================

        private const string TooltipConditionLabelColor = "#C9D8E6";
        private const string TooltipConditionValueColor = "orange";
        private const string TooltipGrantedTextColor = "#C9D8E6";

        /// <summary>
        /// Set while rule blocks are built. BuildRuleTooltip calls GetTooltipString on granted
        /// effects, which is itself patched, and this flag makes those nested calls return their
        /// text unchanged instead of recursing. ThreadStatic keeps the flag per thread.
        /// </summary>
        [ThreadStatic]
        private static bool _buildingConditionalTooltip;

        /// <summary>
        /// Empty text yields an empty string rather than an empty color tag. An empty color returns
        /// the text untagged.
        /// </summary>
        private static string ColorizeTooltip(string text, string color)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            if (string.IsNullOrEmpty(color))
                return text;

            return "<color=" + color + ">" + text + "</color>";
        }

        /// <summary>
        /// For example, ("$near_DO", "$ship_DO") gives the label with a colon in the label color, a
        /// space, and then the value in the value color.
        /// </summary>
        private static string BuildConditionLine(string label, string value)
        {
            return
                ColorizeTooltip(label + ":", TooltipConditionLabelColor) +
                " " +
                ColorizeTooltip(value, TooltipConditionValueColor);
        }

        private static string ColorGrantedTooltip(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // Keep this color constant.
            // Vanilla/item tooltips may contain their own color tags.
            // Forcing this color preserves consistency across mods.
            return ColorizeTooltip(text, TooltipGrantedTextColor);
        }

        /// <summary>
        /// Appends one block per tooltip rule keyed by the source effect's name hash. Before each
        /// block, trailing line breaks are trimmed and a blank line is inserted, so blocks are
        /// separated by exactly one empty line whatever the text ended with. For example, "Armor
        /// +5\n" plus a block gives "Armor +5\n\nblock". Non-owners return the original text, so
        /// only the owner decorates tooltips.
        /// </summary>
        private static string AppendConditionalTooltip(
            StatusEffect sourceSE,
            string original
        )
        {
            if (sourceSE == null)
                return original;

            if (_buildingConditionalTooltip)
                return original;

            // Tooltips can be requested before any tick, so initialization and compilation are
            // also triggered from here.
            EnsureLocalInitialized();

            if (!IsSystemOwner())
                return original;

            EnsureRuntimeDefinitionsCurrent();

            int sourceHash = sourceSE.NameHash();

            if (!RulesByTooltipSE.TryGetValue(
                    sourceHash,
                    out List<CompiledRule> rules) ||
                rules == null ||
                rules.Count == 0)
            {
                return original;
            }

            StringBuilder builder =
                new StringBuilder(original ?? "");

            try
            {
                _buildingConditionalTooltip = true;

                for (int i = 0; i < rules.Count; i++)
                {
                    string block = BuildRuleTooltip(rules[i]);

                    if (string.IsNullOrWhiteSpace(block))
                        continue;

                    while (builder.Length > 0 &&
                           (builder[builder.Length - 1] == '\n' ||
                            builder[builder.Length - 1] == '\r'))
                    {
                        builder.Length--;
                    }

                    if (builder.Length > 0)
                        builder.Append("\n\n");

                    builder.Append(block.TrimEnd());
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception inside a block does not leave
                // later tooltips undecorated.
                _buildingConditionalTooltip = false;
            }

            return builder.ToString();
        }

        /// <summary>
        /// A single condition is shown as one line, while two or more get an All or Any header with
        /// one line each. After them come the granted effect's name if ShowGrantedEffectName is
        /// set, and its own tooltip text if ShowGrantedEffectTooltip is set.
        /// </summary>
        private static string BuildRuleTooltip(CompiledRule rule)
        {
            if (rule == null)
                return "";

            StringBuilder builder = new StringBuilder();

            if (rule.Conditions.Count == 1)
            {
                builder.Append(
                    BuildConditionTooltip(rule.Conditions[0])
                );
            }
            else if (rule.Conditions.Count > 1)
            {
                string modeLabel =
                    rule.Mode == ConditionMode.All
                        ? "$requires_all_DO:"
                        : "$requires_any_DO:";

                builder.Append(
                    ColorizeTooltip(
                        modeLabel,
                        TooltipConditionLabelColor
                    )
                );

                builder.Append("\n");

                for (int i = 0; i < rule.Conditions.Count; i++)
                {
                    if (i > 0)
                        builder.Append("\n");

                    builder.Append(
                        BuildConditionTooltip(rule.Conditions[i])
                    );
                }
            }

            if (rule.ShowGrantedEffectName &&
                rule.GrantedSEPrefab != null)
            {
                if (builder.Length > 0)
                    builder.Append("\n");

                builder.Append(
                    ColorizeTooltip(
                        rule.GrantedSEPrefab.m_name,
                        TooltipConditionValueColor
                    )
                );
            }

            if (rule.ShowGrantedEffectTooltip &&
                rule.GrantedSEPrefab != null)
            {
                // This nested GetTooltipString passes through the patches while the recursion flag
                // is set, so it returns only the granted effect's own text.
                string granted =
                    rule.GrantedSEPrefab.GetTooltipString();

                if (!string.IsNullOrWhiteSpace(granted))
                {
                    if (builder.Length > 0)
                        builder.Append("\n");

                    builder.Append(
                        ColorGrantedTooltip(
                            granted.TrimEnd()
                        )
                    );
                }
            }

            return builder.ToString();
        }
        private static string BuildConditionTooltip(ConditionDef condition)
        {
            switch (condition.Type)
            {
                case ConditionType.ResourceThreshold:
                    return BuildResourceThresholdTooltip(condition);

                case ConditionType.HasStatusEffect:
                    return BuildConditionLine(
                        "$while_DO",
                        ResolveStatusEffectDisplay(
                            condition.StringValue,
                            condition.TooltipValueKey
                        )
                    );

                case ConditionType.EquippedSkillType:
                    return BuildConditionLine(
                        "$equipped_DO",
                        ResolveSkillDisplay(condition)
                    );

                case ConditionType.Biome:
                    return BuildConditionLine(
                        "$while_biome_DO",
                        ResolveBiomeDisplay(condition)
                    );

                case ConditionType.FilledFoodSlots:
                    return BuildFoodSlotsTooltip(condition);

                case ConditionType.CharacterState:
                    return BuildConditionLine(
                        "$while_DO",
                        ResolveCharacterStateDisplay(condition)
                    );

                case ConditionType.NearbyPrefab:
                    return BuildConditionLine(
                        "$near_DO",
                        ResolveSimpleDisplay(
                            condition.TooltipValueKey,
                            condition.StringValue
                        )
                    );

                case ConditionType.NearbyComponent:
                    return BuildConditionLine(
                        "$near_DO",
                        ResolveComponentDisplay(condition)
                    );

                case ConditionType.NearbyCharacter:
                    return BuildNearbyCharacterTooltip(condition);

                default:
                    return "";
            }
        }

        private static string BuildResourceThresholdTooltip(
            ConditionDef condition
        )
        {
            // Any value other than Below is labeled Above, matching the evaluation. For example,
            // Below 0.25 on health gives "$below_DO:" followed by "25% $health_DO".
            string comparisonLabel =
                condition.IntValue2 == (int)ThresholdComparison.Below
                    ? "$below_DO"
                    : "$above_DO";

            int percentage =
                Mathf.RoundToInt(
                    condition.FloatValue * 100f
                );

            string resourceLabel;

            switch ((ResourceType)condition.IntValue)
            {
                case ResourceType.Health:
                    resourceLabel = "$health_DO";
                    break;

                case ResourceType.Stamina:
                    resourceLabel = "$stamina_DO";
                    break;

                case ResourceType.Eitr:
                    resourceLabel = "$eitr_DO";
                    break;

                default:
                    resourceLabel = "";
                    break;
            }

            return BuildConditionLine(
                comparisonLabel,
                $"{percentage}% {resourceLabel}"
            );
        }

        private static string BuildFoodSlotsTooltip(
            ConditionDef condition
        )
        {
            // Exactly falls to the default branch, which shows the count after a food-slots label.
            switch ((IntegerComparison)condition.IntValue2)
            {
                case IntegerComparison.AtLeast:
                    return BuildConditionLine(
                        "$at_least_DO",
                        $"{condition.IntValue} $filled_food_slots_DO"
                    );

                case IntegerComparison.AtMost:
                    return BuildConditionLine(
                        "$at_most_DO",
                        $"{condition.IntValue} $filled_food_slots_DO"
                    );

                default:
                    return BuildConditionLine(
                        "$filled_food_slots_DO",
                        condition.IntValue.ToString()
                    );
            }
        }

        /// <summary>
        /// Preference order is the override key, then the effect's m_name from ObjectDB, then the
        /// raw prefab name.
        /// </summary>
        private static string ResolveStatusEffectDisplay(
            string prefabName,
            string overrideKey
        )
        {
            if (!string.IsNullOrWhiteSpace(overrideKey))
                return overrideKey;

            if (!string.IsNullOrWhiteSpace(prefabName) &&
                ObjectDB.instance != null)
            {
                StatusEffect statusEffect =
                    ObjectDB.instance.GetStatusEffect(
                        prefabName.GetStableHashCode()
                    );

                if (statusEffect != null &&
                    !string.IsNullOrWhiteSpace(statusEffect.m_name))
                {
                    return statusEffect.m_name;
                }
            }

            return prefabName ?? "";
        }

        private static string ResolveSkillDisplay(
            ConditionDef condition
        )
        {
            if (!string.IsNullOrWhiteSpace(condition.TooltipValueKey))
                return condition.TooltipValueKey;

            int skillValue = condition.IntValue;

            if (Enum.IsDefined(
                    typeof(Skills.SkillType),
                    skillValue))
            {
                Skills.SkillType skill =
                    (Skills.SkillType)skillValue;

                // Localization keys follow the same convention Valheim item
                // requirement lines use:
                // skill_axes, skill_pickaxes, etc.
                //
                // The actual display is still resolved by the game's
                // localization system, which means other languages receive
                // the appropriate translated skill name automatically.
                return "$skill_" + skill.ToString().ToLowerInvariant();
            }

            // Last-resort fallback.
            // This should only happen if an invalid skill value is supplied.
            return "Skill " + skillValue.ToString();
        }
        
        private static string ResolveBiomeDisplay(
            ConditionDef condition
        )
        {
            if (!string.IsNullOrWhiteSpace(condition.TooltipValueKey))
                return condition.TooltipValueKey;

            // Without a key, the biome enum's ToString text is shown unlocalized.
            return ((Heightmap.Biome)condition.IntValue).ToString();
        }

        private static string ResolveCharacterStateDisplay(
            ConditionDef condition
        )
        {
            if (!string.IsNullOrWhiteSpace(condition.TooltipValueKey))
                return condition.TooltipValueKey;

            switch ((CharacterStateType)condition.IntValue)
            {
                case CharacterStateType.Running:
                    return "$running_DO";

                case CharacterStateType.Sneaking:
                    return "$sneaking_DO";

                case CharacterStateType.Swimming:
                    return "$swimming_DO";

                case CharacterStateType.Blocking:
                    return "$blocking_DO";

                case CharacterStateType.Encumbered:
                    return "$encumbered_DO";

                case CharacterStateType.KnockedBack:
                    return "$knocked_back_DO";

                case CharacterStateType.WallRunning:
                    return "$wall_running_DO";

                default:
                    return "";
            }
        }

        private static string ResolveComponentDisplay(
            ConditionDef condition
        )
        {
            if (!string.IsNullOrWhiteSpace(condition.TooltipValueKey))
                return condition.TooltipValueKey;

            // Shows the short type name, such as Ship, or the stored string if the type cannot be
            // loaded.
            Type componentType = Type.GetType(
                condition.StringValue,
                throwOnError: false
            );

            return componentType != null
                ? componentType.Name
                : condition.StringValue;
        }

        private static string ResolveSimpleDisplay(
            string overrideKey,
            string fallback
        )
        {
            return string.IsNullOrWhiteSpace(overrideKey)
                ? (fallback ?? "")
                : overrideKey;
        }

        /// <summary>
        /// Builds a comma-separated description from the active filters, and falls back to a
        /// generic character key when none is set. For example, Enemy with RequireTamed false and
        /// MinCount 3 gives "3x $enemy_DO, $not_tamed_DO".
        /// </summary>
        private static string BuildNearbyCharacterTooltip(
            ConditionDef condition
        )
        {
            if (!string.IsNullOrWhiteSpace(condition.TooltipValueKey))
            {
                return BuildConditionLine(
                    "$near_DO",
                    condition.TooltipValueKey
                );
            }

            var parts = new List<string>();

            if (condition.Relation == CharacterRelation.Friendly)
                parts.Add("$friendly_DO");
            else if (condition.Relation == CharacterRelation.Enemy)
                parts.Add("$enemy_DO");

            // A null RequireTamed adds nothing, while true and false add opposite keys;
            // RequireSummoned below works the same way.
            if (condition.RequireTamed == true)
                parts.Add("$tamed_DO");
            else if (condition.RequireTamed == false)
                parts.Add("$not_tamed_DO");

            if (condition.RequireSummoned == true)
                parts.Add("$summoned_DO");
            else if (condition.RequireSummoned == false)
                parts.Add("$not_summoned_DO");

            // The faction appears as its enum name, not as a localization key.
            if (condition.Faction.HasValue)
                parts.Add(((Character.Faction)condition.Faction.Value).ToString());

            if (!string.IsNullOrWhiteSpace(condition.StringValue))
                parts.Add(condition.StringValue);

            if (parts.Count == 0)
                parts.Add("$character_DO");

            string value = string.Join(", ", parts);

            // The count prefix appears only when MinCount is above 1.
            if (condition.MinCount > 1)
                value = condition.MinCount + "x " + value;

            return BuildConditionLine("$near_DO", value);
        }

        // ============================================================
        // SECTION 8: HARMONY PATCHES
        // ============================================================

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Player_FixedUpdate_ConditionalStatusEffectSystem
        {
            /// <summary>
            /// Every copy applies this patch, but only the owner continues. It ticks only for the
            /// local, living player, so no other Player object gains runtime state here.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                ConditionalStatusEffectSystem.EnsureLocalInitialized();

                if (!ConditionalStatusEffectSystem.IsSystemOwner())
                    return;

                if (__instance == null ||
                    __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (__instance.IsDead())
                    return;

                ConditionalStatusEffectSystem.RuntimeTick(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_ConditionalStatusEffectSystem
        {
            /// <summary>
            /// The timers are reset so the first FixedUpdate after spawning runs both the fast
            /// check and the spatial check at once.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                ConditionalStatusEffectSystem.EnsureLocalInitialized();

                if (!ConditionalStatusEffectSystem.IsSystemOwner())
                    return;

                if (__instance == null ||
                    __instance != Player.m_localPlayer)
                {
                    return;
                }

                PlayerRuntimeState state =
                    ConditionalStatusEffectSystem.GetRuntimeState(__instance);

                state.NextFastCheck = 0f;
                state.NextSpatialCheck = 0f;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_ConditionalStatusEffectSystem
        {
            /// <summary>
            /// As a prefix this runs before the game's OnDeath, so conditional effects are released
            /// before the death handling proceeds.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                ConditionalStatusEffectSystem.EnsureLocalInitialized();

                if (!ConditionalStatusEffectSystem.IsSystemOwner())
                    return;

                Player player = __instance as Player;

                if (player == null || player != Player.m_localPlayer)
                    return;

                ConditionalStatusEffectSystem
                    .CleanupAllConditionalEffects(player);
            }
        }

        // ============================================================
        // SECTION 8.5: HARMONY PATCHES — Tooltip
        // ============================================================

        [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
        private static class SE_Stats_GetTooltipString_ConditionalStatusEffectSystem
        {
            /// <summary>
            /// Replaces the string the game built with the decorated version.
            /// </summary>
            private static void Postfix(
                SE_Stats __instance,
                ref string __result
            )
            {
                __result =
                    ConditionalStatusEffectSystem
                        .AppendConditionalTooltip(
                            __instance,
                            __result
                        );
            }
        }

        [HarmonyPatch(typeof(StatusEffect), "GetTooltipString")]
        private static class StatusEffect_GetTooltipString_ConditionalStatusEffectSystem
        {
            private static void Postfix(
                StatusEffect __instance,
                ref string __result
            )
            {
                // SE_Stats is handled exclusively by
                // SE_Stats_GetTooltipString_ConditionalStatusEffectSystem.
                // This keeps active tooltip text in the SE_Stats section
                // without duplication.
                if (__instance is SE_Stats)
                    return;

                __result =
                    ConditionalStatusEffectSystem
                        .AppendConditionalTooltip(
                            __instance,
                            __result
                        );
            }
        }

        // ============================================================
        // SECTION 9: HELPERS
        // ============================================================

        private static void Log(string message)
        {
        }

        private static void LogWarning(string message)
        {
        }

        /// <summary>
        /// Only a value stored as a string counts. Any other type returns false with value set to
        /// null.
        /// </summary>
        private static bool TryGetString(
            Dictionary<string, object> raw,
            string key,
            out string value
        )
        {
            value = null;

            if (raw != null &&
                raw.TryGetValue(key, out object rawValue) &&
                rawValue is string text)
            {
                value = text;
                return true;
            }

            return false;
        }

        private static string GetString(
            Dictionary<string, object> raw,
            string key,
            string fallback
        )
        {
            return TryGetString(raw, key, out string value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Requires a boxed int exactly, so a boxed long or enum returns the fallback. This is why
        /// serialization casts every enum to int.
        /// </summary>
        private static int GetInt(
            Dictionary<string, object> raw,
            string key,
            int fallback
        )
        {
            if (raw != null &&
                raw.TryGetValue(key, out object rawValue) &&
                rawValue is int value)
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Accepts a boxed float or double. Any other type, including int, returns the fallback.
        /// </summary>
        private static float GetFloat(
            Dictionary<string, object> raw,
            string key,
            float fallback
        )
        {
            if (raw != null &&
                raw.TryGetValue(key, out object rawValue))
            {
                if (rawValue is float value)
                    return value;

                if (rawValue is double doubleValue)
                    return (float)doubleValue;
            }

            return fallback;
        }

        private static bool GetBool(
            Dictionary<string, object> raw,
            string key,
            bool fallback
        )
        {
            if (raw != null &&
                raw.TryGetValue(key, out object rawValue) &&
                rawValue is bool value)
            {
                return value;
            }

            return fallback;
        }

        // ============================================================
        // SECTION 10: DATA TYPES
        // ============================================================

        [Serializable]
        public sealed class ConditionalEffectDef
        {
            /// <summary>
            /// Registering an Id already in the shared list drops this definition without an error.
            /// </summary>
            public string Id;
            public string RequiredSE;
            public string GrantedSE;
            /// <summary>
            /// Defaults to All.
            /// </summary>
            public ConditionMode Mode;
            public readonly List<ConditionDef> Conditions =
                new List<ConditionDef>();
            /// <summary>
            /// Rules with the same non-empty group string compete, and only the passing one with
            /// the highest Priority is active.
            /// </summary>
            public string ExclusiveGroup;
            public int Priority;

            /// <summary>
            /// ShowInTooltip lists the rule in the required effect's tooltip. ShowGrantedEffectName
            /// and ShowGrantedEffectTooltip add the granted effect's name and tooltip text below
            /// the conditions.
            /// </summary>
            public bool ShowInTooltip = true;
            public bool ShowGrantedEffectName;
            public bool ShowGrantedEffectTooltip = true;
        }

        [Serializable]
        public sealed class ConditionDef
        {
            /// <summary>
            /// One generic record serves every condition type; what each field means depends on
            /// Type, as set by the builder methods.
            /// </summary>
            public ConditionType Type;
            /// <summary>
            /// IntValue holds the resource, skill, biome mask, food count or character state, and
            /// IntValue2 holds the comparison.
            /// </summary>
            public int IntValue;
            public int IntValue2;
            /// <summary>
            /// FloatValue is a 0..1 threshold for resources and a radius for nearby checks.
            /// </summary>
            public float FloatValue;
            /// <summary>
            /// StringValue holds an effect prefab name, a piece prefab name, an assembly-qualified
            /// type name or a character prefab name, depending on Type.
            /// </summary>
            public string StringValue;
            public string StringValue2;

            /// <summary>
            /// When set, this text is shown in the tooltip as-is instead of a generated value.
            /// </summary>
            public string TooltipValueKey;

            public CharacterRelation Relation;
            /// <summary>
            /// Null means the filter is not applied; the same holds for RequireSummoned and
            /// Faction.
            /// </summary>
            public bool? RequireTamed;
            public bool? RequireSummoned;
            public int? Faction;
            public int MinCount = 1;
            public NearbyComponentScope ComponentScope;

            /// <summary>
            /// Set only by CompileCondition. Definitions made by the builders leave it null.
            /// </summary>
            internal string RuntimeKey;
        }

        /// <summary>
        /// The owner-side form of a rule, with names replaced by hashes and the granted effect
        /// resolved from ObjectDB.
        /// </summary>
        private sealed class CompiledRule
        {
            public string Id;
            public int RequiredSEHash;
            public int GrantedSEHash;
            public StatusEffect GrantedSEPrefab;
            public ConditionMode Mode;
            public readonly List<ConditionDef> Conditions =
                new List<ConditionDef>();
            public string ExclusiveGroup;
            public int Priority;
            public bool ShowInTooltip;
            public bool ShowGrantedEffectName;
            public bool ShowGrantedEffectTooltip;
            public bool HasSpatialCondition;
        }

        private sealed class GrantedEffectState
        {
            /// <summary>
            /// Number of active rules currently providing this effect to the player.
            /// </summary>
            public int Providers;
            /// <summary>
            /// True when this code put the effect on the player; only then does the last release
            /// remove it.
            /// </summary>
            public bool WeAdded;
            public bool WasPreexisting;
        }

        /// <summary>
        /// Everything the runtime keeps per player, created lazily through RuntimeStates.
        /// </summary>
        private sealed class PlayerRuntimeState
        {
            public float NextFastCheck;
            public float NextSpatialCheck;

            /// <summary>
            /// Maps each active rule Id to the granted hash it acquired.
            /// </summary>
            public readonly Dictionary<string, int> ActiveRules =
                new Dictionary<string, int>(StringComparer.Ordinal);

            public readonly Dictionary<int, GrantedEffectState>
                GrantedEffects =
                    new Dictionary<int, GrantedEffectState>();

            /// <summary>
            /// Last scan result per condition RuntimeKey.
            /// </summary>
            public readonly Dictionary<string, bool>
                SpatialConditionResults =
                    new Dictionary<string, bool>(StringComparer.Ordinal);

            /// <summary>
            /// The scan buffers are reused across refreshes and hold the results gathered at the
            /// largest needed radius.
            /// </summary>
            public readonly List<Piece> PieceBuffer =
                new List<Piece>();

            public readonly List<Character> CharacterBuffer =
                new List<Character>();

            public readonly Collider[] ColliderBuffer =
                new Collider[ColliderBufferSize];

            /// <summary>
            /// Number of valid entries at the start of ColliderBuffer from the last Scene scan.
            /// </summary>
            public int ColliderCount;
            public float PieceScanRadius;
            public float CharacterScanRadius;
            public float SceneScanRadius;
        }
    }
}

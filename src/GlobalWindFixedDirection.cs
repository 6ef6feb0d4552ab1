/*
 * Makes flags and sails that match a configured rule blow in a fixed direction, by overwriting the
 * cloth accelerations after each GlobalWind.UpdateWind call. Rules come from pipe-separated text
 * and are parsed into an ordered list. Each GlobalWind instance is matched against that list once,
 * by its cloth object's name and the names up its transform hierarchy. The result is cached by
 * instance ID, and misses are cached too. SetRulesText clears those caches so new rules reach
 * objects already seen. The wind direction is set in an anchor transform's local space, so it
 * turns with that anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    public static class GlobalWindFixedDirection
    {
        [HarmonyPatch(typeof(GlobalWind), "UpdateWind")]
        private static class Patch_GlobalWind_UpdateWind
        {
            /// <summary>
            /// Runs after the game's own UpdateWind and overwrites the accelerations it set. Each
            /// early return therefore leaves the game's normal wind values untouched.
            /// </summary>
            private static void Postfix(GlobalWind __instance)
            {
                if (!GlobalWindFixedDirection._enabled)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                if (EnvMan.instance == null)
                {
                    return;
                }

                // The rule lookup is cached per instance, so the hierarchy walk in TryGetRule runs
                // only once per GlobalWind until the rules are replaced.
                if (!GlobalWindFixedDirection.TryGetRule(__instance, out GlobalWindFixedDirection.Rule rule, out Transform anchor))
                {
                    return;
                }

                // Reads the private m_cloth field through the Harmony field reference instead of
                // calling GetComponent each frame.
                Cloth cloth = GlobalWindFixedDirection._frCloth(__instance);
                if (cloth == null)
                {
                    return;
                }

                // A sheltered player sees the cloth hang still, because both accelerations are
                // zeroed rather than just left unchanged.
                if (__instance.m_checkPlayerShelter)
                {
                    Player player = GlobalWindFixedDirection._frPlayer(__instance);
                    if (player != null && player.InShelter())
                    {
                        cloth.externalAcceleration = Vector3.zero;
                        cloth.randomAcceleration = Vector3.zero;
                        return;
                    }
                }

                Vector3 localDirection = rule.LocalDirection;
                // Guards against a near-zero vector, so Normalize cannot produce a zero direction.
                // It falls back to the same -Z default the parser uses.
                if (localDirection.sqrMagnitude <= 1e-6f)
                {
                    localDirection = new Vector3(0f, 0f, -1f);
                }
                localDirection.Normalize();

                // The local direction turns with the anchor. For example, (0,0,1) always follows
                // the anchor's forward axis, whichever way the ship faces.
                Vector3 worldDirection = anchor.TransformDirection(localDirection).normalized;

                float strength;
                // Any mode other than FixedStrength, including UseWindMagnitude, takes the
                // environment wind intensity clamped to 0..1.
                if (rule.Mode == GlobalWindFixedDirection.StrengthMode.FixedStrength)
                {
                    strength = Mathf.Max(0f, rule.FixedStrength);
                }
                else
                {
                    strength = Mathf.Clamp01(EnvMan.instance.GetWindIntensity());
                }

                // The cap is applied after the mode is chosen. For example, a fixed strength of 3
                // with cap 1.5 gives 1.5. Wind intensity is already at most 1, so there the cap
                // only bites when set below 1.
                if (GlobalWindFixedDirection._useStrengthCap)
                {
                    strength = Mathf.Min(strength, GlobalWindFixedDirection._strengthCap);
                }

                // Example: m_multiplier 10, rule multiplier 1, strength 0.5 and world direction
                // (0,0,1) give an acceleration of (0,0,5).
                float multiplier = __instance.m_multiplier * rule.StrengthMultiplier;
                Vector3 acceleration = worldDirection * strength * multiplier;

                cloth.externalAcceleration = acceleration;
                // The random acceleration shares the steady acceleration's direction and is only
                // scaled by the component's factor.
                cloth.randomAcceleration = acceleration * __instance.m_clothRandomAccelerationFactor;
            }
        }

        /// <summary>
        /// ParseMode maps "windIntensity" and "fixed"; any other text yields UseWindMagnitude.
        /// </summary>
        private enum StrengthMode
        {
            UseWindMagnitude,
            UseWindIntensity,
            FixedStrength
        }

        /// <summary>
        /// Holds one parsed rule line. The field defaults apply only where a field is never
        /// overwritten, because ParseRules assigns every field of a rule it keeps.
        /// </summary>
        private sealed class Rule
        {
            public string ParentPrefabPrefix = "";
            public string RequiredAncestorName = "";
            public HashSet<string> ClothNames = new HashSet<string>(StringComparer.Ordinal);
            public Vector3 LocalDirection = new Vector3(0f, 0f, -1f);
            public StrengthMode Mode;
            public float StrengthMultiplier = 1f;
            public float FixedStrength = 1f;

            public override string ToString()
            {
                return $"ParentPrefix={ParentPrefabPrefix} Ancestor={RequiredAncestorName} Cloth={string.Join(",", ClothNames)} Dir={LocalDirection} Mode={Mode} Mul={StrengthMultiplier} Fixed={FixedStrength}";
            }
        }

        /// <summary>
        /// Runtime switches set through the public setters. They are read on every postfix call, so
        /// changes take effect on the next UpdateWind.
        /// </summary>
        private static bool _enabled = true;
        private static bool _debug = false;
        private static bool _useStrengthCap = false;
        private static float _strengthCap = 1.50f;

        private static readonly List<Rule> _rules = new List<Rule>();
        /// <summary>
        /// Keyed by Unity instance ID. A null value records that no rule matched, so that instance
        /// is not scanned again. The anchor dictionary only gains entries on a match.
        /// </summary>
        private static readonly Dictionary<int, Rule> _cachedRuleByInstanceId = new Dictionary<int, Rule>();
        private static readonly Dictionary<int, Transform> _cachedAnchorByInstanceId = new Dictionary<int, Transform>();

        private static readonly AccessTools.FieldRef<GlobalWind, Cloth> _frCloth =
            AccessTools.FieldRefAccess<GlobalWind, Cloth>("m_cloth");

        private static readonly AccessTools.FieldRef<GlobalWind, Player> _frPlayer =
            AccessTools.FieldRefAccess<GlobalWind, Player>("m_player");

        static GlobalWindFixedDirection()
        {
            // Default rule in the format
            // prefix|ancestor|clothNames|x,y,z|mode|multiplier|fixedStrength. SetRulesText
            // discards it.
            ParseRules("ShipGalleon_DO|SailStatic|y_FlagBack,y_FlagFront,y_FlagMid|0,0,1|windIntensity|1|1");
        }

        /// <summary>
        /// Replaces all rules rather than appending to them. Clearing both caches forces every
        /// GlobalWind to be matched again on its next update.
        /// </summary>
        public static void SetRulesText(string rulesText)
        {
            _rules.Clear();
            _cachedRuleByInstanceId.Clear();
            _cachedAnchorByInstanceId.Clear();

            ParseRules(rulesText);
        }

        public static void SetEnabled(bool enabled)
        {
            _enabled = enabled;
        }

        public static void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public static void SetStrengthCap(bool useCap, float cap)
        {
            _useStrengthCap = useCap;
            // A negative cap is clamped to 0, and an enabled zero cap zeroes all wind on matched
            // cloth.
            _strengthCap = Mathf.Max(0f, cap);
        }

        private static void ParseRules(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF text without
            // producing blank entries.
            string[] lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i].Trim();
                if (raw.Length == 0)
                {
                    continue;
                }
                if (raw.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] parts = raw.Split('|');
                // Lines with fewer than seven fields are skipped. Fields beyond the seventh are
                // ignored.
                if (parts.Length < 7)
                {
                    if (_debug)
                    {
                        Debug.Log("[GlobalWindFixedDirection] Rule ignored, not enough parts: " + raw);
                    }
                    continue;
                }

                Rule rule = new Rule();
                rule.ParentPrefabPrefix = parts[0].Trim();
                rule.RequiredAncestorName = parts[1].Trim();

                string clothList = parts[2].Trim();
                rule.ClothNames = new HashSet<string>(
                    clothList
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()),
                    StringComparer.Ordinal);

                // An unparseable or near-zero vector falls back to -Z.
                rule.LocalDirection = ParseVector3(parts[3].Trim(), new Vector3(0f, 0f, -1f));
                rule.Mode = ParseMode(parts[4].Trim());
                rule.StrengthMultiplier = ParseFloat(parts[5].Trim(), 1f);
                rule.FixedStrength = ParseFloat(parts[6].Trim(), 1f);

                if (string.IsNullOrWhiteSpace(rule.ParentPrefabPrefix) || rule.ClothNames.Count == 0)
                {
                    if (_debug)
                    {
                        Debug.Log("[GlobalWindFixedDirection] Rule ignored, missing parentPrefix or cloth list: " + raw);
                    }
                    continue;
                }

                // List order matters: TryGetRule uses the first rule that matches.
                _rules.Add(rule);

                if (_debug)
                {
                    Debug.Log($"[GlobalWindFixedDirection] Rule added: {rule}");
                }
            }
        }

        private static StrengthMode ParseMode(string s)
        {
            if (string.Equals(s, "windIntensity", StringComparison.OrdinalIgnoreCase))
            {
                return StrengthMode.UseWindIntensity;
            }
            if (string.Equals(s, "fixed", StringComparison.OrdinalIgnoreCase))
            {
                return StrengthMode.FixedStrength;
            }
            return StrengthMode.UseWindMagnitude;
        }

        private static float ParseFloat(string s, float fallback)
        {
            // Uses the invariant culture, so "0.5" parses the same under any system locale. A
            // failed parse returns the fallback.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            return fallback;
        }

        private static Vector3 ParseVector3(string s, Vector3 fallback)
        {
            // Each component falls back separately. With the -Z fallback, "1,abc,0" becomes
            // (1,0,0), because the fallback y is 0.
            string[] parts = s.Split(',');
            if (parts.Length != 3)
            {
                return fallback;
            }

            float x = ParseFloat(parts[0].Trim(), fallback.x);
            float y = ParseFloat(parts[1].Trim(), fallback.y);
            float z = ParseFloat(parts[2].Trim(), fallback.z);

            Vector3 v = new Vector3(x, y, z);
            if (v.sqrMagnitude <= 1e-6f)
            {
                return fallback;
            }

            return v;
        }

        private static bool NameStartsWith(string name, string prefix)
        {
            // An empty prefix never matches. ParseRules already rejects rules with a blank prefix.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(prefix))
            {
                return false;
            }
            return name.StartsWith(prefix, StringComparison.Ordinal);
        }

        private static bool TryGetRule(GlobalWind gw, out Rule rule, out Transform anchor)
        {
            rule = null;
            anchor = null;

            if (gw == null)
            {
                return false;
            }

            int id = gw.GetInstanceID();

            // A cached miss stores a null rule, so this branch returns false without rescanning
            // the rules.
            if (_cachedRuleByInstanceId.TryGetValue(id, out Rule cachedRule))
            {
                rule = cachedRule;
                _cachedAnchorByInstanceId.TryGetValue(id, out anchor);
                return rule != null && anchor != null;
            }

            // The cloth must sit on the same GameObject as the GlobalWind, and its object name is
            // what the rule's cloth list must contain.
            Cloth cloth = gw.GetComponent<Cloth>();
            if (cloth == null)
            {
                _cachedRuleByInstanceId[id] = null;
                return false;
            }

            string clothName = cloth.gameObject.name;

            for (int i = 0; i < _rules.Count; i++)
            {
                Rule candidate = _rules[i];
                if (!candidate.ClothNames.Contains(clothName))
                {
                    continue;
                }

                Transform t = gw.transform;
                Transform foundAncestor = null;
                bool parentPrefabMatched = false;

                // Walks from the GlobalWind's own transform up to the root and checks both
                // conditions at every level, the object itself included. The first transform found
                // with the required name, the nearest one, becomes the anchor.
                while (t != null)
                {
                    if (foundAncestor == null &&
                        !string.IsNullOrEmpty(candidate.RequiredAncestorName) &&
                        string.Equals(t.name, candidate.RequiredAncestorName, StringComparison.Ordinal))
                    {
                        foundAncestor = t;
                    }

                    if (!parentPrefabMatched && NameStartsWith(t.name, candidate.ParentPrefabPrefix))
                    {
                        parentPrefabMatched = true;
                    }

                    t = t.parent;
                }

                if (!parentPrefabMatched)
                {
                    continue;
                }

                // An ancestor is required only when the rule names one.
                if (!string.IsNullOrEmpty(candidate.RequiredAncestorName) && foundAncestor == null)
                {
                    continue;
                }

                // Without a named ancestor, the direction is taken in the cloth object's own local
                // space.
                anchor = foundAncestor != null ? foundAncestor : gw.transform;
                rule = candidate;

                _cachedRuleByInstanceId[id] = rule;
                _cachedAnchorByInstanceId[id] = anchor;

                if (_debug)
                {
                    Debug.Log($"[GlobalWindFixedDirection] Matched cloth {clothName} rule {candidate} anchor {anchor.name}");
                }

                return true;
            }

            // Caches the miss, so an unmatched instance stays unchanged until SetRulesText clears
            // the caches.
            _cachedRuleByInstanceId[id] = null;
            return false;
        }
    }
}

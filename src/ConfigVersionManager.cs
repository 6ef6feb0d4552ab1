/*
 * Decides once per mod version whether to ask the player to reset the main config to defaults, and
 * records the answer in a separate internal config file. Initialize must run first; it binds the
 * stored last-handled version and decision. A Harmony postfix on FejdStartup.Update calls
 * TryShowPrompt every menu frame, which pushes a localized YES/NO popup only when the stored
 * version differs from the current one. ApplyPopupVisualStyle then restyles the live popup and
 * rewires its buttons through reflection. Either answer pops the popup, stores the decision and
 * marks the version handled, except when a reset reports errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Artisan_Mastery
{
    public static class ConfigVersionManager
    {
        private const bool EnableLogs = false;
        /// <summary>
        /// Joined under BepInEx's Paths.ConfigPath in Initialize, so the internal file lives in a
        /// subfolder of the normal config directory.
        /// </summary>
        private const string InternalFolderRelativePath = "SolvaVio/Internal";

        private const string SectionVersion = "Version";
        private const string KeyLastHandledVersion = "LastHandledVersion";
        private const string KeyLastDecision = "LastDecision";

        /// <summary>
        /// These two strings are the only values ever written to the LastDecision entry.
        /// </summary>
        private const string DecisionResetToDefaults = "ResetToDefaults";
        private const string DecisionKeepCurrentSettings = "KeepCurrentSettings";

        // Translation keys.
        // All new prompt strings must be added to every supported language file.
        private const string PromptTitleKey = "$config_update_title_DO";
        private const string PromptLine1Key = "$config_update_line_1_DO";
        private const string PromptLine2Key = "$config_update_line_2_DO";
        private const string PromptLine3Key = "$config_update_line_3_DO";
        private const string PromptLine4Key = "$config_update_line_4_DO";
        private const string PromptLine5Key = "$config_update_line_5_DO";

        // Defaults are the fallback values if Localization.instance is not available.
        // They are allowed to remain in English only as a technical safety fallback.
        private const string PromptTitleFallback = "{0} Updated";
        private const string PromptLine1Fallback = "{0} has been updated to version {1}.";
        private const string PromptLine2Fallback = "This update includes new config values.";
        private const string PromptLine3Fallback = "Reset the configs to the new default values?";
        private const string PromptLine4Fallback = "- YES - apply the recommended defaults.";
        private const string PromptLine5Fallback = "- NO - keep your current settings.";

        /// <summary>
        /// The header uses a fixed size; body and button text auto-size between the min and max
        /// values below.
        /// </summary>
        private const float HeaderFontSize = 26;
        private const float BodyFontSizeMax = 17.8f;
        private const float BodyFontSizeMin = 9;

        private const float ButtonFontSizeMax = 18;
        private const float ButtonFontSizeMin = 10;

        // Universal popup style
        // Header/title: application gold
        // Body lines: theme grey / application gold
        // Buttons: YES + NO = application gold
        private const string HeaderColor = "#FFC654";
        private const string BodyLine1Color = "#DADADA";
        private const string BodyLine2Color = "#D2D2D2";
        private const string BodyLine3Color = "#FFC654";
        private const string BodyLine4Color = "#E6E6E6";
        private const string BodyLine5Color = "#E6E6E6";
        private const string ButtonColor = "#FFC654";

        /// <summary>
        /// Underscored internal name, used for the internal file name; _modDisplayName is the same
        /// with underscores replaced by spaces.
        /// </summary>
        private static string _modName;
        private static string _modDisplayName;
        private static string _modVersion;
        private static ConfigFile _mainConfig;
        private static ConfigFile _internalConfig;

        private static ConfigEntry<string> _lastHandledVersion;
        private static ConfigEntry<string> _lastDecision;

        /// <summary>
        /// Optional callback run after a reset has written defaults, so the caller can reapply the
        /// new values.
        /// </summary>
        private static Action _onResetApplied;

        /// <summary>
        /// Set only at the end of a successful Initialize; every public operation except
        /// TryShowPrompt throws through EnsureInitialized while it is false.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True from the moment the popup is pushed until a button handler's finally block runs; it
        /// stops the per-frame patch from pushing a second popup.
        /// </summary>
        private static bool _promptOpen;

        private static void Log(string message)
        {
        }

        public static bool IsInitialized => _initialized;

        public static string CurrentModVersion => _modVersion;

        /// <summary>
        /// Returns empty instead of throwing when called before Initialize.
        /// </summary>
        public static string LastHandledVersion
        {
            get
            {
                if (_lastHandledVersion == null)
                    return string.Empty;

                return _lastHandledVersion.Value;
            }
        }

        public static string LastDecision
        {
            get
            {
                if (_lastDecision == null)
                    return string.Empty;

                return _lastDecision.Value;
            }
        }

        public static void Initialize(string modName, string modVersion, ConfigFile mainConfig,
            Action onResetApplied = null)
        {
            // A second call is ignored entirely, so later arguments, including a different
            // callback, have no effect.
            if (_initialized)
            {
                Log("Already initialized. Skipping.");
                return;
            }

            if (string.IsNullOrWhiteSpace(modName))
                throw new ArgumentException("Mod name cannot be empty.", nameof(modName));

            if (string.IsNullOrWhiteSpace(modVersion))
                throw new ArgumentException("Mod version cannot be empty.", nameof(modVersion));

            if (mainConfig == null)
                throw new ArgumentNullException(nameof(mainConfig));

            _modName = modName;
            _modDisplayName = GetDisplayModName(modName);
            _modVersion = modVersion;
            _mainConfig = mainConfig;
            _onResetApplied = onResetApplied;

            string configPath = Paths.ConfigPath;
            string internalPath = Path.Combine(configPath, InternalFolderRelativePath);

            // CreateDirectory does nothing if the folder already exists, so this is fine on every
            // start.
            Directory.CreateDirectory(internalPath);

            string internalConfigPath = Path.Combine(internalPath, _modName + "_Internal.cfg");

            _internalConfig = new ConfigFile(internalConfigPath, saveOnInit: true);

            // The empty default means a fresh install never matches the current version, so the
            // prompt appears on the first run too.
            _lastHandledVersion = _internalConfig.Bind(
                SectionVersion,
                KeyLastHandledVersion,
                "",
                "Last mod version where the configuration update prompt was handled.");

            _lastDecision = _internalConfig.Bind(
                SectionVersion,
                KeyLastDecision,
                "",
                "Last configuration update decision. Possible values: " +
                DecisionResetToDefaults + ", " +
                DecisionKeepCurrentSettings + ".");

            // Writes the file with both bound entries even if the player never answers the prompt.
            _internalConfig.Save();

            _initialized = true;

            Log("Initialized. ModVersion=" + _modVersion + ", LastHandledVersion=" + _lastHandledVersion.Value);
        }

        private static string GetDisplayModName(string modName)
        {
            // For example "Artisan_Mastery" becomes "Artisan Mastery"; Initialize has already
            // rejected blank names.
            if (!string.IsNullOrWhiteSpace(modName))
                return modName.Replace("_", " ");

            return "";
        }

        public static bool ShouldShowPrompt()
        {
            EnsureInitialized();

            // Case-insensitive inequality, not an ordering: "1.2.0" stored against "1.2.0" hides
            // the prompt, while "1.1.0" or a higher stored version both show it.
            return !string.Equals(
                _lastHandledVersion.Value,
                _modVersion,
                StringComparison.OrdinalIgnoreCase);
        }

        public static void TryShowPrompt()
        {
            // Returns quietly instead of calling EnsureInitialized, because this runs every frame
            // from the patch and must not throw before Initialize.
            if (!_initialized)
                return;

            if (_promptOpen)
                return;

            if (!ShouldShowPrompt())
                return;

            // The popup checks come after the version check, so no popup lookup happens once the
            // version is handled.
            if (!UnifiedPopup.IsAvailable())
                return;

            if (UnifiedPopup.IsVisible())
                return;

            ShowPrompt();
        }

        private static void ShowPrompt()
        {
            EnsureInitialized();

            // Set before pushing so that a popup callback fired during the push still finds the
            // flag set and clears it in its finally block.
            _promptOpen = true;

            string title = BuildPromptTitle();
            string body = BuildPromptBody();

            Log("Showing config update prompt.");

            UnifiedPopup.Push(new YesNoPopup(
                title,
                body,
                OnResetSelected,
                OnKeepSelected,
                false,
                false));

            // Must run after Push, since it edits the fields of the popup instance that Push has
            // just filled.
            ApplyPopupVisualStyle();
        }

        private static string BuildPromptTitle()
        {
            string template = LocalizeOrFallback(
                PromptTitleKey,
                PromptTitleFallback);

            return SafeFormat(template, _modDisplayName);
        }

        private static string BuildPromptBody()
        {
            // The mod name is replaced as {0} in every language.
            // Only the sentence structure is translatable.
            string line1Template = LocalizeOrFallback(
                PromptLine1Key,
                PromptLine1Fallback);

            string line2Template = LocalizeOrFallback(
                PromptLine2Key,
                PromptLine2Fallback);

            string line3Template = LocalizeOrFallback(
                PromptLine3Key,
                PromptLine3Fallback);

            string line4Template = LocalizeOrFallback(
                PromptLine4Key,
                PromptLine4Fallback);

            string line5Template = LocalizeOrFallback(
                PromptLine5Key,
                PromptLine5Fallback);

            // Every line gets both arguments; string.Format ignores unused ones, so a translation
            // may use {0}, {1}, both or neither.
            string line1 = SafeFormat(line1Template, _modDisplayName, _modVersion);
            string line2 = SafeFormat(line2Template, _modDisplayName, _modVersion);
            string line3 = SafeFormat(line3Template, _modDisplayName, _modVersion);
            string line4 = SafeFormat(line4Template, _modDisplayName, _modVersion);
            string line5 = SafeFormat(line5Template, _modDisplayName, _modVersion);

            return
                "<color=" + BodyLine1Color + ">" + line1 + "</color>\n" +
                "<color=" + BodyLine2Color + ">" + line2 + "</color>\n\n" +
                "<color=" + BodyLine3Color + ">" + line3 + "</color>\n" +
                "<color=" + BodyLine4Color + ">" + line4 + "</color>\n" +
                "<color=" + BodyLine5Color + ">" + line5 + "</color>";
        }

        private static string BuildYesButtonText()
        {
            // Uses the game's own yes/no keys, with plain English only when localization is not
            // loaded.
            string translated = Localization.instance != null
                ? Localization.instance.Localize("$menu_yes")
                : "YES";

            return "<color=" + ButtonColor + ">" + translated + "</color>";
        }

        private static string BuildNoButtonText()
        {
            string translated = Localization.instance != null
                ? Localization.instance.Localize("$menu_no")
                : "NO";

            return "<color=" + ButtonColor + ">" + translated + "</color>";
        }

        private static string LocalizeOrFallback(string key, string fallback)
        {
            try
            {
                if (Localization.instance == null)
                    return fallback;

                string translated = Localization.instance.Localize(key);

                if (string.IsNullOrWhiteSpace(translated))
                    return fallback;

                // A localizer that cannot find a key returns it unchanged, so an untranslated key
                // falls back to English instead of showing the raw token.
                if (translated == key)
                    return fallback;

                return translated;
            }
            catch
            {
                return fallback;
            }
        }

        private static string SafeFormat(string template, params object[] args)
        {
            try
            {
                // A template with a bad placeholder, such as "{2}" when only two arguments are
                // given, throws FormatException and the unformatted template is shown instead.
                return string.Format(template, args);
            }
            catch
            {
                return template;
            }
        }

        private static void ApplyPopupVisualStyle()
        {
            try
            {
                // Reads private UnifiedPopup fields by name; a field that is absent yields null
                // through the ?. operator and that element is just skipped.
                object popupInstance = AccessTools.Field(typeof(UnifiedPopup), "instance")?.GetValue(null);

                if (popupInstance == null)
                {
                    Log("UnifiedPopup instance not found. Visual style was not applied.");
                    return;
                }

                Button buttonLeft =
                    AccessTools.Field(typeof(UnifiedPopup), "buttonLeft")?.GetValue(popupInstance) as Button;

                Button buttonRight =
                    AccessTools.Field(typeof(UnifiedPopup), "buttonRight")?.GetValue(popupInstance) as Button;

                TMPro.TextMeshProUGUI headerText =
                    AccessTools.Field(typeof(UnifiedPopup), "headerText")?.GetValue(popupInstance) as
                        TMPro.TextMeshProUGUI;

                TMPro.TextMeshProUGUI bodyText =
                    AccessTools.Field(typeof(UnifiedPopup), "bodyText")?.GetValue(popupInstance) as
                        TMPro.TextMeshProUGUI;

                TMPro.TMP_Text buttonLeftText =
                    AccessTools.Field(typeof(UnifiedPopup), "buttonLeftText")?.GetValue(popupInstance) as TMPro.TMP_Text;

                TMPro.TMP_Text buttonRightText =
                    AccessTools.Field(typeof(UnifiedPopup), "buttonRightText")?.GetValue(popupInstance) as
                        TMPro.TMP_Text;

                if (headerText != null)
                {
                    headerText.enableAutoSizing = false;
                    headerText.fontSize = HeaderFontSize;
                    headerText.richText = true;
                    // Replaces the header already set by Push so it can be coloured, rebuilding
                    // the title from the same localized template.
                    headerText.text = "<color=" + HeaderColor + ">" + BuildPromptTitle() + "</color>";
                }

                if (bodyText != null)
                {
                    bodyText.enableAutoSizing = true;
                    bodyText.fontSizeMin = BodyFontSizeMin;
                    bodyText.fontSizeMax = BodyFontSizeMax;
                    bodyText.richText = true;
                    bodyText.text = BuildPromptBody();
                }

                if (buttonLeft != null)
                {
                    // Drops the listeners the popup installed and binds ours directly, left button
                    // to reset and right button to keep.
                    buttonLeft.onClick.RemoveAllListeners();
                    buttonLeft.onClick.AddListener(OnResetSelected);
                    buttonLeft.gameObject.SetActive(true);
                }

                if (buttonRight != null)
                {
                    buttonRight.onClick.RemoveAllListeners();
                    buttonRight.onClick.AddListener(OnKeepSelected);
                    buttonRight.gameObject.SetActive(true);
                }

                // IMPORTANT:
                // The button text components use rich text colours.
                // This makes sure both YES and NO are application gold.
                if (buttonLeftText != null)
                {
                    buttonLeftText.enableAutoSizing = true;
                    buttonLeftText.fontSizeMin = ButtonFontSizeMin;
                    buttonLeftText.fontSizeMax = ButtonFontSizeMax;
                    buttonLeftText.richText = true;
                    buttonLeftText.text = BuildYesButtonText();
                }

                if (buttonRightText != null)
                {
                    buttonRightText.enableAutoSizing = true;
                    buttonRightText.fontSizeMin = ButtonFontSizeMin;
                    buttonRightText.fontSizeMax = ButtonFontSizeMax;
                    buttonRightText.richText = true;
                    buttonRightText.text = BuildNoButtonText();
                }

                Log("Popup visual style applied.");
            }
            catch (Exception e)
            {
                Log("Failed to apply popup visual style:\n" + e);
            }
        }

        private static void OnResetSelected()
        {
            try
            {
                // Popped before the reset so the popup closes even when the reset then throws.
                UnifiedPopup.Pop();

                // If this throws, the decision and version below are never stored, so
                // ShouldShowPrompt stays true and a later frame asks again.
                ResetMainConfigToDefaults();

                _lastDecision.Value = DecisionResetToDefaults;
                MarkCurrentVersionHandled();

                Log("Player selected reset to defaults.");
            }
            catch (Exception e)
            {
                Log("Error while processing reset selection:\n" + e);
            }
            finally
            {
                // Cleared in finally so that a failed reset still lets TryShowPrompt open a new
                // popup.
                _promptOpen = false;
            }
        }

        private static void OnKeepSelected()
        {
            try
            {
                UnifiedPopup.Pop();

                // Both values are written to disk by the Save inside MarkCurrentVersionHandled.
                _lastDecision.Value = DecisionKeepCurrentSettings;
                MarkCurrentVersionHandled();

                Log("Player selected keep current settings.");
            }
            catch (Exception e)
            {
                Log("Error while processing keep selection:\n" + e);
            }
            finally
            {
                _promptOpen = false;
            }
        }

        /// <summary>
        /// Public, so it can also be called outside the prompt, but it needs Initialize to have
        /// run.
        /// </summary>
        public static void ResetMainConfigToDefaults()
        {
            EnsureInitialized();

            int changedCount = 0;
            int totalCount = 0;
            List<Exception> errors = new List<Exception>();

            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> item in _mainConfig)
            {
                totalCount++;

                ConfigEntryBase entry = item.Value;

                try
                {
                    object currentValue = entry.BoxedValue;
                    object defaultValue = entry.DefaultValue;

                    // Equals on boxed values compares by value, so an entry already at its default
                    // is neither rewritten nor counted.
                    if (Equals(currentValue, defaultValue))
                        continue;

                    entry.BoxedValue = defaultValue;
                    changedCount++;
                }
                catch (Exception e)
                {
                    // One bad entry does not stop the loop; its error is kept and the remaining
                    // entries are still reset.
                    errors.Add(e);
                    Log(string.Format("Failed to reset config entry: [{0}] {1}\n{2}", item.Key.Section, item.Key.Key,
                        e));
                }
            }

            // Saved once after the loop, so entries that were reset are written to disk even if
            // others failed.
            _mainConfig.Save();

            try
            {
                // Runs after Save, so the callback sees the reset values already persisted.
                if (_onResetApplied != null)
                    _onResetApplied();
            }
            catch (Exception e)
            {
                errors.Add(e);
                Log("Failed to apply config values after reset:\n" + e);
            }

            Log(string.Format(
                "Reset finished. Changed={0}, Total={1}, Errors={2}",
                changedCount,
                totalCount,
                errors.Count));

            // The errors are thrown on, so the caller does not record the version as handled.
            if (errors.Count > 0)
                throw new AggregateException(errors);
        }

        public static void MarkCurrentVersionHandled()
        {
            EnsureInitialized();

            _lastHandledVersion.Value = _modVersion;
            // Saved at once so the handled version survives a crash or quit straight after the
            // answer.
            _internalConfig.Save();

            Log("Marked version handled: " + _modVersion);
        }

        private static void EnsureInitialized()
        {
            if (_initialized)
                return;

            throw new InvalidOperationException(
                "ConfigVersionManager is not initialized. Call Initialize() first.");
        }

        /// <summary>
        /// Postfix on the start menu's per-frame update; the guards in TryShowPrompt keep the
        /// repeated calls cheap.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Update")]
        private static class FejdStartup_Update_Patch
        {
            private static void Postfix()
            {
                TryShowPrompt();
            }
        }
    }
}

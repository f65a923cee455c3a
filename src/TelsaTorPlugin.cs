/*
 * A BepInEx plugin that replaces the game's PlayerHealthGrab.Update with its own version through a
 * Harmony prefix, moving health between a grabbed player and the players grabbing them for every
 * full second of grabbing. Awake resets the config file when its stored version differs, binds
 * bilingual settings through I18NRegistry, installs the patches, then polls the game locale so it
 * can switch the display language to 中文. Private game fields are reached through FieldInfo objects
 * cached at type initialisation, and read and written through GetFieldValue and SetFieldValue,
 * which swallow errors. ProcessSiphon picks donor and receiver from the configured mode, and
 * TransferHealth caps the amount and rounds it down to multiples of 10. The static Instance lets
 * the static Harmony prefixes reach this configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using TelsaTor.I18N;

namespace TelsaTor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class TelsaTorPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "elrotia.healthsiphon";
        public const string PluginName = "Health Siphon";
        public const string PluginVersion = "1.0.3";

        /// <summary>
        /// Looked up once when the class is initialised. A field missing from the game type leaves
        /// null here; GetFieldValue then returns its fallback and SetFieldValue does nothing.
        /// </summary>
        private static readonly FieldInfo PlayerHealthGrabStaticGrabObjectField = typeof(PlayerHealthGrab).GetField("staticGrabObject", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthGrabPhysColliderField = typeof(PlayerHealthGrab).GetField("physCollider", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthGrabColliderActiveField = typeof(PlayerHealthGrab).GetField("colliderActive", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthGrabGrabbingTimerField = typeof(PlayerHealthGrab).GetField("grabbingTimer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthGrabHideLerpField = typeof(PlayerHealthGrab).GetField("hideLerp", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        private static readonly FieldInfo StaticGrabObjectPlayerGrabbingField = typeof(StaticGrabObject).GetField("playerGrabbing", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthHealthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerHealthMaxHealthField = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerAvatarIsTumblingField = typeof(PlayerAvatar).GetField("isTumbling", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo PlayerAvatarIsDisabledField = typeof(PlayerAvatar).GetField("isDisabled", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo RunManagerLevelIsShopField = typeof(RunManager).GetField("levelIsShop", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        private Harmony harmony;

        private I18NRegistry _i18n;
        private I18NSwitcher _i18nSwitcher;
        private bool _autoLocaleChecked;

        private ConfigEntry<I18NRegistry.DisplayLanguage> displayLanguage;
        private ConfigEntry<string> moduleNameInfo;
        private ConfigEntry<string> moduleVersionInfo;
        private ConfigEntry<bool> featureEnabled;
        private ConfigEntry<bool> lethalTransferEnabled;
        private ConfigEntry<HealthSiphonMode> siphonMode;
        private ConfigEntry<string> transferRateMultiplier;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static Harmony prefixes reach the
        /// configuration only through it, and a null Instance makes them leave the game's own code
        /// running.
        /// </summary>
        public static TelsaTorPlugin Instance { get; private set; }

        /// <summary>
        /// False when the plugin or its language registry does not exist yet.
        /// </summary>
        public static bool UseChinese() => Instance?._i18n?.UseChinese == true;

        private void Awake()
        {
            DetachFromManager();
            Instance = this;

            ResetConfigIfVersionChanged();   // ← 在 BindConfig() 之前
            // BindConfig creates _i18n, which the I18NSwitcher below is given, so it must run
            // before the switcher is constructed.
            BindConfig();

            // Both patches are prefixes. The Update prefix can skip the game's method, while the
            // void OnDisable prefix always lets the original run after it has released the
            // grabbers.
            harmony = new Harmony("elrotia.healthsiphon.patch");
            harmony.Patch(
                AccessTools.Method(typeof(PlayerHealthGrab), "Update"),
                prefix: new HarmonyMethod(typeof(TelsaTorPlugin), nameof(PlayerHealthGrabUpdatePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(StaticGrabObject), "OnDisable"),
                prefix: new HarmonyMethod(typeof(TelsaTorPlugin), nameof(StaticGrabObjectOnDisablePrefix)));

            _i18nSwitcher = new I18NSwitcher(_i18n, harmony, PluginName, Logger);
            _i18nSwitcher.InstallRepoConfigHook();

            Logger.LogInfo("telsator loaded.");
            if (!_autoLocaleChecked)
            {
                StartCoroutine(AutoFollowGameLocaleOnce());
            }
        }

        /// <summary>
        /// Polls every 0.2 s of real time, unaffected by timeScale, for at most 20 s, which is up
        /// to 100 attempts. The first successful read ends the polling. It only ever switches the
        /// display language to 中文, never away from it, and leaves the setting alone when it already
        /// holds that value.
        /// </summary>
        private IEnumerator AutoFollowGameLocaleOnce()
        {
            const float maxWaitSeconds = 20f;
            const float pollIntervalSeconds = 0.2f;
            float waited = 0f;
            while (waited < maxWaitSeconds)
            {
                waited += pollIntervalSeconds;
                yield return new WaitForSecondsRealtime(pollIntervalSeconds);
                if (!LanguageDetector.TryReadGameLocaleCode(out string code))
                {
                    continue;
                }
                if (LanguageDetector.IsChineseCode(code))
                {
                    if (_i18n?.LanguageEntry != null &&
                        _i18n.LanguageEntry.Value != I18NRegistry.DisplayLanguage.中文)
                    {
                        _i18n.LanguageEntry.Value = I18NRegistry.DisplayLanguage.中文;
                        Logger.LogInfo("已根据游戏内语言设置自动切换为中文。");
                    }
                }
                // 中文或非中文，都已有运行时语言值，停止再查
                _autoLocaleChecked = true;
                yield break;
            }
            _autoLocaleChecked = true; // 超时放弃
        }

        private void DetachFromManager()
{
    // Unparenting comes first because DontDestroyOnLoad only works on root GameObjects.
    // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
    transform.parent = null;
    gameObject.hideFlags = HideFlags.HideAndDontSave;
    DontDestroyOnLoad(gameObject);
}

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this Harmony id, leaving
            // patches from other ids in place.
            harmony?.UnpatchSelf();
            harmony = null;
            // Cleared only if no other plugin instance has replaced Instance in the meantime.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void BindConfig()
        {
            // Computed before the registry exists and passed to BindLanguage as its Chinese
            // default. AutoFollowGameLocaleOnce checks the game locale again later.
            bool systemIsChinese = LanguageDetector.DetectDefault();

            _i18n = new I18NRegistry(Config);
            _i18n.BindLanguage(systemIsChinese, "A.Mod Info", "A.模组信息");
			displayLanguage = _i18n.LanguageEntry;

            // These entries carry PluginName and PluginVersion. ReadConfigPluginVersion looks for
            // a version under the Mod Version or 模组版本号 keys when deciding on a reset.
            moduleNameInfo = _i18n.BindReadOnly("A.Mod Info", "A.模组信息", "Mod Name", "模组名称", PluginName, "生命虹吸", order: 1000);
            moduleVersionInfo = _i18n.BindReadOnly("A.Mod Info", "A.模组信息", "Mod Version", "模组版本号", PluginVersion, PluginVersion, order: 990);

            featureEnabled = _i18n.Bind("B.Global Settings", "B.全局设置", "Mod Enabled", "模组启用",
                "Disable to turn off the whole mod.", "关闭后整个模组全部功能失效。", true, order: 900);

            siphonMode = _i18n.Bind(
                "C.Health Siphon",
                "C.生命虹吸",
                "Siphon Mode",
                "生命虹吸模式",
                "Choose how health is exchanged after grabbing a teammate.",
                "选择抓住队友后使用哪种血量交换方式。",
                HealthSiphonMode.吸取队友血量,
                order: 800);

            // Stored as a string limited to "1" through "10"; GetConfiguredTransferAmount turns it
            // into HP.
            transferRateMultiplier = _i18n.Bind(
                "C.Health Siphon",
                "C.生命虹吸",
                "Transfer Rate Multiplier",
                "血量传输倍率",
                "Multiply the official single transfer amount of 10. For example, at 5x, up to 50 HP can be transferred at once. Only 1 to 10 can be selected.",
                "按官方单次 10 血量为 1 倍进行放大。例如 5 倍时，单次最多传输 50 血量，实际仍以 10 为单位传输。只能选择 1 到 10 倍。",
                "1",
                acceptableValues: new AcceptableValueList<string>("1", "2", "3", "4", "5", "6", "7", "8", "9", "10"),
                order: 790);

            // Read by TransferHealth through IsLethalTransferEnabled.
            lethalTransferEnabled = _i18n.Bind(
                "C.Health Siphon", "C.生命虹吸", "Lethal Transfer", "致命传输",
                "If enabled, transferring or draining health can reduce player's health to 0 and cause death. If disabled, players will always keep at least 1 HP.",
                "启用时，传输或吸取血量可以使玩家血量降为 0 并导致死亡。禁用时，玩家最少保留 1 滴血。",
                true, order: 600);
        }

        private void ResetConfigIfVersionChanged()
        {
            try
            {
                // A missing file means there is nothing to compare, and the bindings in BindConfig
                // create their defaults.
                string configPath = Config.ConfigFilePath;
                if (!System.IO.File.Exists(configPath))
                {
                    return; 
                }

                string cfgVersion = ReadConfigPluginVersion(configPath);
                // Any mismatch, whether older, newer or no version found at all, wipes the whole
                // file, not only the changed keys.
                if (cfgVersion == PluginVersion)
                {
                    return;
                }

                ResetConfigFileToDefaults(configPath);
                Logger.LogWarning(string.IsNullOrWhiteSpace(cfgVersion)
                    ? "Old config without Mod Version, reset to defaults."
                    : $"Config version {cfgVersion} -> {PluginVersion}, reset to defaults.");
            }
            catch (Exception ex)
            {
                // Failures are only logged, and BindConfig then binds against whatever file
                // exists.
                Logger.LogWarning("Failed to reset config by version: " + ex.Message);
            }
        }

        private static string ReadConfigPluginVersion(string configPath)
        {
            if (!System.IO.File.Exists(configPath))
            {
                return null;
            }

            string raw = System.IO.File.ReadAllText(configPath);
            // (?m) makes ^ and $ match at each line. The lazy capture plus the trailing \s* strips
            // spaces, so "Mod Version = 1.0.3 " yields 1.0.3. The three keys are tried in order
            // and the first match wins.
            var match = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"(?m)^HealthSiphonModVersion\s*=\s*(.+?)\s*$");
            if (!match.Success)
            {
                match = System.Text.RegularExpressions.Regex.Match(
                    raw,
                    @"(?m)^Mod Version\s*=\s*(.+?)\s*$");
            }
            if (!match.Success)
            {
                match = System.Text.RegularExpressions.Regex.Match(
                    raw,
                    @"(?m)^模组版本号\s*=\s*(.+?)\s*$");
            }
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Clear runs first so the in-memory entries are dropped along with the file's contents.
        /// </summary>
        private void ResetConfigFileToDefaults(string configPath)
{
    Config.Clear();
    if (System.IO.File.Exists(configPath))
    {
        // The file is emptied rather than deleted, so Reload reads an empty file and every entry
        // bound afterwards starts from its default.
        System.IO.File.WriteAllText(configPath, string.Empty);
    }
    Config.Reload(); // 让绑定重读磁盘（清空文件 → 全部默认值）
}

        private bool IsFeatureEnabled()
        {
            // False until BindConfig has run, which makes the Update prefix fall back to the
            // game's own code.
            return featureEnabled != null && featureEnabled.Value;
        }

        public bool IsLethalTransferEnabled()
{
    return lethalTransferEnabled != null && lethalTransferEnabled.Value;
}

private int GetConfiguredTransferAmount()
{
    int multiplier = 1;
    if (transferRateMultiplier != null && !string.IsNullOrEmpty(transferRateMultiplier.Value))
    {
        // TryParse sets multiplier to 0 on failure, and Clamp then lifts it to 1. So "5" gives 50,
        // an unparsable value gives 10, and "12" would clamp to 100.
        int.TryParse(transferRateMultiplier.Value, out multiplier);
    }
    return Mathf.Clamp(multiplier, 1, 10) * 10; // 默认 = 10（官方单次值），倍率 × 10
}

        private HealthSiphonMode GetMode()
        {
            if (siphonMode != null)
            {
                return siphonMode.Value;
            }
            // Used only when the config is not bound; this value takes the final branch of
            // ProcessSiphon.
            return HealthSiphonMode.传输队友血量;
        }

        private static bool PlayerHealthGrabUpdatePrefix(PlayerHealthGrab __instance)
        {
            // Returning true lets the game's Update run. Returning false skips it, so while the
            // mod is enabled the custom version replaces it on every frame.
            TelsaTorPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return true;
            }

            if (!plugin.IsFeatureEnabled())
            {
                return true;
            }

            plugin.RunCustomHealthGrabUpdate(__instance);
            return false;
        }

        private static void StaticGrabObjectOnDisablePrefix(StaticGrabObject __instance)
        {
            // Releases everyone holding this object before the game's OnDisable runs: local
            // grabbers through ReleaseObject, others by clearing their grabbed flag.
            if (__instance == null || __instance.playerGrabbing == null) return;

            try
            {
                // Create a temporary list to avoid collection modification during iteration
                var grabbersToRelease = new List<PhysGrabber>(__instance.playerGrabbing);

                foreach (var grabber in grabbersToRelease)
                {
                    if (grabber == null) continue;

                    // Local grabbers release through the game's own logic.
                    if (grabber.isLocal)
                    {
                        grabber.ReleaseObject(-1, 0.1f);
                    }
                    else
                    {
                        // Other grabbers only get their grabbed flag cleared.
                        grabber.grabbed = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the game's OnDisable still runs.
                Instance?.Logger?.LogError($"Error in StaticGrabObjectOnDisablePrefix: {ex}");
            }
        }

        private void RunCustomHealthGrabUpdate(PlayerHealthGrab instance)
        {
            if (instance.playerAvatar == null)
            {
                return;
            }

            // Non-public fields are read via reflection
            float hideLerp = GetFieldValue(PlayerHealthGrabHideLerpField, instance, 0f);
            bool avatarIsTumbling = GetFieldValue(PlayerAvatarIsTumblingField, instance.playerAvatar, false);
            bool levelIsShop = RunManager.instance != null && GetFieldValue(RunManagerLevelIsShopField, RunManager.instance, false);

            // hideLerp runs from 0, shown, to 1, hidden. While the avatar tumbles or the level is
            // a shop or arena it rises at 5 per second, reaching 1 in 0.2 s and then deactivating
            // hideTransform. Otherwise it falls at 2 per second and takes 0.5 s to come back, with
            // hideCurve shaping the vertical scale.
            if (avatarIsTumbling || SemiFunc.RunIsShop() || levelIsShop || SemiFunc.RunIsArena())
            {
                if (hideLerp < 1f)
                {
                    hideLerp += Time.deltaTime * 5f;
                    hideLerp = Mathf.Clamp(hideLerp, 0f, 1f);
                    instance.hideTransform.localScale = new Vector3(1f, instance.hideCurve.Evaluate(hideLerp), 1f);
                    if (hideLerp >= 1f)
                    {
                        instance.hideTransform.gameObject.SetActive(false);
                    }
                    // Written back because the value lives in the game component's own field and
                    // is read again next frame.
                    SetFieldValue(PlayerHealthGrabHideLerpField, instance, hideLerp);
                }
            }
            else if (hideLerp > 0f)
            {
                if (!instance.hideTransform.gameObject.activeSelf)
                {
                    instance.hideTransform.gameObject.SetActive(true);
                }
                hideLerp -= Time.deltaTime * 2f;
                hideLerp = Mathf.Clamp(hideLerp, 0f, 1f);
                instance.hideTransform.localScale = new Vector3(1f, instance.hideCurve.Evaluate(hideLerp), 1f);
                SetFieldValue(PlayerHealthGrabHideLerpField, instance, hideLerp);
            }

            // The collider is on only when the avatar is not disabled and hideLerp is back at
            // exactly 0, so a grab that is still fading in keeps its collider off. An unreadable
            // colliderActive counts as true.
            bool shouldBeActive = !GetFieldValue(PlayerAvatarIsDisabledField, instance.playerAvatar, false) && hideLerp <= 0f;
            bool currentColliderActive = GetFieldValue(PlayerHealthGrabColliderActiveField, instance, true);
            if (currentColliderActive != shouldBeActive)
            {
                currentColliderActive = shouldBeActive;
                SetFieldValue(PlayerHealthGrabColliderActiveField, instance, currentColliderActive);
                // physCollider is toggled only when the state changes, not on every frame.
                Collider physCollider = PlayerHealthGrabPhysColliderField?.GetValue(instance) as Collider;
                if (physCollider != null)
                {
                    physCollider.enabled = currentColliderActive;
                }
            }

            // Follows followTransform on every client, before the authority check below.
            instance.transform.position = instance.followTransform.position;
            instance.transform.rotation = instance.followTransform.rotation;

            // From here on, only the master client, or a single-player game, applies health
            // changes, so each transfer is computed in one place.
            if (!currentColliderActive || (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient))
            {
                return;
            }

            StaticGrabObject grabObj = PlayerHealthGrabStaticGrabObjectField?.GetValue(instance) as StaticGrabObject;
            if (grabObj == null) return;

            IList grabbingList = StaticGrabObjectPlayerGrabbingField?.GetValue(grabObj) as IList;
            if (grabbingList == null || grabbingList.Count == 0)
            {
                // Letting go resets the timer, so every transfer needs one full second of
                // uninterrupted grabbing.
                SetFieldValue(PlayerHealthGrabGrabbingTimerField, instance, 0f);
                return;
            }

            // At 60 fps about 60 frames pass before timer reaches 1. Then every grabber in the
            // list gets one ProcessSiphon call and the timer restarts from 0, dropping any
            // overshoot.
            float timer = GetFieldValue(PlayerHealthGrabGrabbingTimerField, instance, 0f) + Time.deltaTime;
            if (timer >= 1f)
            {
                for (int i = 0; i < grabbingList.Count; i++)
                {
                    PhysGrabber grabber = grabbingList[i] as PhysGrabber;
                    if (grabber?.playerAvatar == null)
                    {
                        continue;
                    }

                    // The grab's owner is passed as target and each grabber as source.
                    ProcessSiphon(instance.playerAvatar, grabber.playerAvatar);
                }
                timer = 0f;
            }

            SetFieldValue(PlayerHealthGrabGrabbingTimerField, instance, timer);
        }

        /// <summary>
        /// target is the grabbed player and source is the grabber. 禁用传输 does nothing, and 吸取队友血量
        /// moves health from target to source. 平均分血量 moves it from the healthier side to the weaker
        /// side, and any other mode, including the fallback 传输队友血量, moves it from source to target.
        /// notifyDonor is true only when the grabber is the one giving.
        /// </summary>
        private void ProcessSiphon(PlayerAvatar targetAvatar, PlayerAvatar sourceAvatar)
        {
            if (targetAvatar == null || sourceAvatar == null || targetAvatar.playerHealth == null || sourceAvatar.playerHealth == null)
            {
                return;
            }

            int transferAmount = GetConfiguredTransferAmount();
            HealthSiphonMode mode = GetMode();

            if (mode == HealthSiphonMode.禁用传输)
            {
                return;
            }

            if (mode == HealthSiphonMode.吸取队友血量)
            {
                TransferHealth(targetAvatar, sourceAvatar, transferAmount, false);
                return;
            }

            if (mode == HealthSiphonMode.平均分血量)
            {
                // Health of 10 or more is rounded down to tens before comparing, so 73 against 25
                // compares 70 with 20. The difference is 50 and half is 25; at 1x this is capped
                // to 10, and at 5x min(50, 25) is 25, which rounds to 20. A difference under 20
                // yields less than 10, which ends balancing.
                int targetHealth = GetHealth(targetAvatar.playerHealth);
                int sourceHealth = GetHealth(sourceAvatar.playerHealth);
                int normalizedTargetHealth = NormalizeHealthForBalance(targetHealth);
                int normalizedSourceHealth = NormalizeHealthForBalance(sourceHealth);
                if (normalizedTargetHealth == normalizedSourceHealth)
                {
                    return;
                }

                int balanceTransfer = GetBalanceTransferAmount(Mathf.Abs(normalizedSourceHealth - normalizedTargetHealth), transferAmount);
                if (balanceTransfer < 10)
                {
                    return;
                }

                if (normalizedSourceHealth > normalizedTargetHealth)
                {
                    TransferHealth(sourceAvatar, targetAvatar, balanceTransfer, true);
                }
                else if (normalizedTargetHealth > normalizedSourceHealth)
                {
                    TransferHealth(targetAvatar, sourceAvatar, balanceTransfer, false);
                }
                return;
            }

            TransferHealth(sourceAvatar, targetAvatar, transferAmount, true);
        }

        /// <summary>
        /// Moves health in whole tens, and nothing happens when the receiver is already at max
        /// health. With lethal transfer off, the donor keeps at least 1 HP: a donor at 15 caps at
        /// 14 and moves 10, while a donor at 10 caps at 9, which rounds to 0, so nothing moves.
        /// </summary>
        private static void TransferHealth(PlayerAvatar donorAvatar, PlayerAvatar receiverAvatar, int desiredAmount, bool notifyDonor)
        {
            if (donorAvatar == null || receiverAvatar == null || donorAvatar.playerHealth == null || receiverAvatar.playerHealth == null)
            {
                return;
            }

            int donorHealth = GetHealth(donorAvatar.playerHealth);
            int receiverHealth = GetHealth(receiverAvatar.playerHealth);
            int receiverMaxHealth = GetMaxHealth(receiverAvatar.playerHealth);

            if (receiverHealth >= receiverMaxHealth)
            {
                return;
            }

            bool lethal = Instance != null && Instance.IsLethalTransferEnabled();

            if (lethal)
            {
                if (donorHealth <= 0)
                {
                    return;
                }

                // With lethal transfer on, a donor at 10 HP or less gives all of it in one step,
                // ignoring desiredAmount and the receiver's free space. A donor at 7 heals the
                // receiver by 7 and takes 7 damage.
                if (donorHealth <= 10)
                {
                    receiverAvatar.playerHealth.HealOther(donorHealth, true);
                    donorAvatar.playerHealth.HurtOther(donorHealth, Vector3.zero);
                    if (notifyDonor)
                    {
                        donorAvatar.HealedOther();
                    }
                    return;
                }

                // Otherwise the amount is the smallest of desiredAmount, the receiver's missing
                // health and the donor's whole health, rounded down to tens. For example, desired
                // 50 with the receiver at 80 of 100 and the donor at 45 gives min(50, 20, 45) =
                // 20.
                int maxByReceiver = receiverMaxHealth - receiverHealth;
                int lethalCap = Math.Min(desiredAmount, Math.Min(maxByReceiver, donorHealth));
                int lethalTransfer = NormalizeTransferAmount(lethalCap);
                if (lethalTransfer < 10) return;
                receiverAvatar.playerHealth.HealOther(lethalTransfer, true);
                donorAvatar.playerHealth.HurtOther(lethalTransfer, Vector3.zero);
                if (notifyDonor)
                {
                    donorAvatar.HealedOther();
                }
            }
            else
            {
                if (donorHealth <= 1)
                {
                    return;
                }
                int maxByReceiver = receiverMaxHealth - receiverHealth;
                int normalCap = Math.Min(desiredAmount, Math.Min(maxByReceiver, donorHealth - 1));
                int normalTransfer = NormalizeTransferAmount(normalCap);
                if (normalTransfer < 10) return;
                receiverAvatar.playerHealth.HealOther(normalTransfer, true);
                donorAvatar.playerHealth.HurtOther(normalTransfer, Vector3.zero);
                if (notifyDonor)
                {
                    donorAvatar.HealedOther();
                }
            }
        }

        private static int GetHealth(PlayerHealth playerHealth)
        {
            // Unreadable health counts as 0, which makes the donor checks in TransferHealth skip
            // the transfer.
            return GetFieldValue(PlayerHealthHealthField, playerHealth, 0);
        }

        private static int GetMaxHealth(PlayerHealth playerHealth)
        {
            // Unreadable max health falls back to 100.
            return GetFieldValue(PlayerHealthMaxHealthField, playerHealth, 100);
        }

        private static int GetBalanceTransferAmount(int healthDifference, int maxTransferAmount)
        {
            // Half the difference is moved so both sides meet in the middle. Integer division
            // rounds down before the cap and the rounding to tens, so a difference of 35 gives 17,
            // which becomes 10.
            int halfHealthDifference = healthDifference / 2;
            return NormalizeTransferAmount(Math.Min(maxTransferAmount, halfHealthDifference));
        }

        private static int NormalizeTransferAmount(int amount)
        {
            // Anything under 10 becomes 0, which callers treat as no transfer; 37 becomes 30.
            if (amount < 10)
            {
                return 0;
            }

            return amount / 10 * 10;
        }

        private static int NormalizeHealthForBalance(int health)
        {
            // Values under 10 are kept as they are, so 5 and 0 still compare as different; 47
            // becomes 40.
            if (health < 10)
            {
                return health;
            }

            return health / 10 * 10;
        }

        private static T GetFieldValue<T>(FieldInfo field, object instance, T fallback)
        {
            try
            {
                // A stored value of another type fails the pattern match and returns fallback, and
                // so does any exception thrown by reflection.
                if (field != null && field.GetValue(instance) is T value)
                {
                    return value;
                }
            }
            catch
            {
                // no-op
            }
            return fallback;
        }

        private static void SetFieldValue<T>(FieldInfo field, object instance, T value)
        {
            try
            {
                // A null field or a failing SetValue is silently ignored.
                field?.SetValue(instance, value);
            }
            catch
            {
                // no-op
            }
        }
    }
}

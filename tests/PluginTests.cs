/*
 * Runs the plugin inside the example's game host and checks its behaviour through the config file,
 * the captured log and the health of the players around one health point. Each test gets a fresh
 * temp folder as the working directory, so the plugin writes its config under it. Console output
 * goes to a StringWriter for log assertions. The helpers load the host, edit settings through
 * BepInEx config entries, build a level and advance frames at ten per second. Dispose unloads the
 * plugin and restores the process-wide state the constructor changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using REPOConfig;
using TelsaTor.Example;
using TelsaTor.I18N;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

// The plugin's state is static (its Instance, Harmony's patches, the locale cache): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaTor.Tests
{
    /// <summary>
    /// Each test starts the plugin through the example's host, in a folder of its own that holds
    /// the config file, with the log captured; it destroys the plugin and the level at the end.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor moves into the temp folder, so Dispose can return to it.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        /// <summary>
        /// A fresh folder per test means no config file exists unless a test writes one with
        /// WriteConfig before loading.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("telsator").FullName;
        private readonly StringWriter _log = new StringWriter();
        private readonly GameHost _host = new GameHost();

        public PluginTests()
        {
            // The host resolves the BepInEx config folder from the working directory (ConfigPath),
            // so this must happen before any Load.
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // Unloaded first, while the log is still captured and the folder still exists, so the
            // plugin's shutdown writes land in this test's state.
            _host.Unload();
            Console.SetOut(_previousOut);
            // Leaves the temp folder before deleting it, because a process's current directory
            // can't be removed on Windows.
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The single config file both language sections share, named after the plugin GUID.
        /// </summary>
        private string ConfigPath => Path.Combine(_folder, "BepInEx", "config", TelsaTorPlugin.PluginGuid + ".cfg");

        private string ConfigText => File.ReadAllText(ConfigPath);

        private void WriteConfig(string text)
        {
            // Creates BepInEx/config ahead of the plugin, which would otherwise create it on load.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        /// <summary>
        /// The GUIDs are handed to the host as plugins already loaded, which the language detection
        /// tests use to mimic translation mods.
        /// </summary>
        private void Load(params string[] loadedBefore) => _host.Load(loadedBefore);

        /// <summary>
        /// Sets a setting by its key, as REPOConfig's menu does, from the text the file would hold.
        /// </summary>
        private void Set(string key, string value)
        {
            // Either language's key works because each setting exists under an English and a
            // Chinese key; First throws if neither matches, failing the test.
            _host.Plugin.Config.First(entry => entry.Definition.Key == key).SetSerializedValue(value);
        }

        private int[] Healths()
        {
            // Owner first, then the grabbers in the order given to BuildLevel, which is the order
            // the expected arrays use.
            return _host.Grabbers.Select(grabber => grabber.playerAvatar.playerHealth.health)
                .Prepend(_host.Owner.playerHealth.health).ToArray();
        }

        /// <summary>
        /// The owner's health point, held by one teammate, for whole seconds.
        /// </summary>
        private int[] Hold(int seconds, int owner, int grabber)
        {
            _host.BuildLevel(false, owner, new[] { grabber });
            // Ten frames make one second, so one siphon tick happens per whole second held.
            _host.RunFrames(seconds * 10);
            return Healths();
        }

        [Fact]
        public void Load_WritesBothLanguages_PatchesTheGame_AndLogs()
        {
            Load();

            // Fourteen lines: the seven settings the page lists, written once in each language.
            Assert.Equal(14, ConfigText.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("Mod Enabled = true", ConfigText);
            Assert.Contains("模组启用 = true", ConfigText);
            // Exactly one prefix each shows the plugin patched these methods once, not once per
            // load.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerHealthGrab), "Update")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(StaticGrabObject), "OnDisable")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ConfigMenu), "GetModConfigEntries")).Postfixes);
            Assert.Contains("[Info   :Health Siphon] telsator loaded.", _log.ToString());
        }

        [Theory]
        [InlineData("Mod Version = 1.0.3", false)]
        [InlineData("HealthSiphonModVersion = 1.0.3", false)]
        [InlineData("Mod Version = 1.0.2", true)]
        [InlineData("模组版本号 = 1.0.2", true)]
        [InlineData("HealthSiphonModVersion = 1.0.2", true)]
        [InlineData("", true)]
        public void ConfigOfAnotherVersion_IsResetToDefaults(string versionLine, bool reset)
        {
            // Only the version line differs between cases; Mod Enabled = false survives only if
            // the file is accepted.
            WriteConfig($"[A.Mod Info]\n{versionLine}\n[B.Global Settings]\nMod Enabled = false\n");

            Load();

            // Expected: only version 1.0.3, under either key, keeps the file; another version or
            // no version line resets it and logs a warning.
            Assert.Contains(reset ? "Mod Enabled = true" : "Mod Enabled = false", ConfigText);
            Assert.Equal(reset, _log.ToString().Contains("[Warning:Health Siphon]"));
        }

        [Theory]
        [InlineData(null, 40, 90, 30, 100, 0)]
        [InlineData("传输队友血量", 40, 90, 50, 80, 1)]
        [InlineData("平均分血量", 20, 90, 30, 80, 1)]
        [InlineData("禁用传输", 40, 90, 40, 90, 0)]
        public void EachSiphonMode_MovesHealthItsWayEverySecond(string mode, int owner, int grabber, int ownerAfter, int grabberAfter, int healedOther)
        {
            Load();
            if (mode != null)
            {
                Set("Siphon Mode", mode);
            }

            Assert.Equal(new[] { ownerAfter, grabberAfter }, Hold(1, owner, grabber));
            Assert.Equal(healedOther, _host.Grabbers[0].playerAvatar.healedOtherCount);
        }

        /// <summary>
        /// Balancing compares health in tens and moves half the gap, capped by the multiplier.
        /// </summary>
        [Theory]
        [InlineData(47, 83, "2", 67, 63)]
        [InlineData(45, 55, "10", 45, 55)]
        [InlineData(90, 20, "3", 60, 50)]
        public void Balance_MovesHalfTheGapInTens(int owner, int grabber, string multiplier, int ownerAfter, int grabberAfter)
        {
            Load();
            Set("Siphon Mode", "平均分血量");
            Set("Transfer Rate Multiplier", multiplier);

            Assert.Equal(new[] { ownerAfter, grabberAfter }, Hold(1, owner, grabber));
        }

        /// <summary>
        /// Draining: up to 10 times the multiplier, capped by the receiver's missing health and
        /// the donor's health, in tens; a value outside 1 to 10 counts as 1.
        /// </summary>
        [Theory]
        [InlineData("5", 90, 20, 40, 70)]
        [InlineData("11", 90, 20, 80, 30)]
        [InlineData("5", 90, 75, 70, 95)]
        [InlineData("10", 35, 10, 5, 40)]
        public void TransferRateMultiplier_SetsTheAmountWithinTheCaps(string multiplier, int owner, int grabber, int ownerAfter, int grabberAfter)
        {
            Load();
            Set("Transfer Rate Multiplier", multiplier);

            Assert.Equal(new[] { ownerAfter, grabberAfter }, Hold(1, owner, grabber));
        }

        [Theory]
        [InlineData(true, "1", 7, 50, 0, 57)]
        [InlineData(false, "1", 7, 50, 7, 50)]
        [InlineData(false, "5", 30, 10, 10, 30)]
        public void LethalTransfer_DrainsToZero_ElseKeepsOneHealth(bool lethal, string multiplier, int owner, int grabber, int ownerAfter, int grabberAfter)
        {
            Load();
            Set("Lethal Transfer", lethal ? "true" : "false");
            Set("Transfer Rate Multiplier", multiplier);

            Assert.Equal(lethal, TelsaTorPlugin.Instance.IsLethalTransferEnabled());
            Assert.Equal(new[] { ownerAfter, grabberAfter }, Hold(1, owner, grabber));
        }

        [Fact]
        public void ModDisabled_MovesNoHealth()
        {
            Load();
            Set("Mod Enabled", "false");

            // Two seconds instead of one, so health staying at 40 and 90 is not a matter of
            // timing.
            Assert.Equal(new[] { 40, 90 }, Hold(2, 40, 90));
        }

        [Fact]
        public void HealthPoint_HidesInTheShop_ReleasesItsGrabbers_AndComesBackAfterwards()
        {
            Load();
            _host.BuildLevel(true, 40, new[] { 90, 70 });
            // The owner's y of 2 is the height the health point is expected to have after the shop
            // frames.
            _host.Owner.transform.position = new Vector3(1f, 2f, 3f);
            GameObject shown = _host.HealthPoint.hideTransform.gameObject;

            _host.RunFrames(3);

            Assert.False(shown.activeSelf);
            Assert.False(_host.HealthPoint.physCollider.enabled);
            // Every grabber is released, but the second one is still expected in playerGrabbing,
            // and no health moves while hidden.
            Assert.All(_host.Grabbers, grabber => Assert.False(grabber.grabbed));
            Assert.Equal(new[] { _host.Grabbers[1] }, _host.HealthPoint.staticGrabObject.playerGrabbing);
            Assert.Equal(2f, _host.HealthPoint.transform.position.y);
            Assert.Equal(new[] { 40, 90, 70 }, Healths());

            // Leaving the shop with six more frames brings the point and its collider back.
            RunManager.instance.levelIsShop = false;
            _host.RunFrames(6);

            Assert.True(shown.activeSelf);
            Assert.True(_host.HealthPoint.physCollider.enabled);
        }

        [Theory]
        [InlineData(false, 40)]
        [InlineData(true, 30)]
        public void InMultiplayer_OnlyTheMasterClientMovesHealth(bool masterClient, int ownerAfter)
        {
            Load();
            GameManager.multiplayer = true;
            // When not master client, the owner keeps 40; as master client one tick gives 30.
            PhotonNetwork.IsMasterClient = masterClient;

            Assert.Equal(ownerAfter, Hold(1, 40, 90)[0]);
        }

        [Fact]
        public void LettingGo_ResetsTheOneSecondTimer()
        {
            Load();
            _host.BuildLevel(false, 40, new[] { 90 });
            var grabbing = _host.HealthPoint.staticGrabObject.playerGrabbing;

            // Six frames held, one released, six held again: twelve in total would pass a second,
            // so 40 proves the release restarted the count.
            _host.RunFrames(6);
            grabbing.Clear();
            _host.RunFrames(1);
            grabbing.Add(_host.Grabbers[0]);
            _host.RunFrames(6);
            Assert.Equal(40, Healths()[0]);

            // Ten frames after the regrab, a full second, the tick moves 10.
            _host.RunFrames(4);
            Assert.Equal(30, Healths()[0]);
        }

        [Theory]
        [InlineData("zh-TW", "other.mod", true)]
        [InlineData("en", "some.汉化.mod", true)]
        [InlineData("en", "gravydevsupreme.xunity.autotranslator", true)]
        [InlineData("en", "other.mod", false)]
        public void DisplayLanguage_DefaultsToChinese_ForAChineseLocaleOrTranslationPlugin(string locale, string plugin, bool chinese)
        {
            _host.SetLocale(locale);
            Load(plugin);

            Assert.Equal(chinese, TelsaTorPlugin.UseChinese());
        }

        /// <summary>
        /// On the first read in a process, the game's own locale counts before Unity has selected one.
        /// </summary>
        [Fact]
        public void DisplayLanguage_FollowsTheGamesOwnLocale_OnTheFirstRead()
        {
            // Resets LanguageDetector's private static cache so this test sees the first read of
            // the process again.
            typeof(LanguageDetector).GetField("_reflectionResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(LanguageDetector).GetField("_localeIdentifierProp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            _host.SetLocale("zh-CN");
            // No locale is selected in Unity, so only the game's own zh-CN setting can make the
            // result Chinese.
            LocalizationSettings.SelectedLocale = null;

            Load();

            Assert.True(TelsaTorPlugin.UseChinese());
        }

        [Theory]
        [InlineData("ZH-tw", true)]
        [InlineData("en-US", false)]
        [InlineData(null, false)]
        public void IsChineseCode_IsACaseInsensitiveZhPrefix(string code, bool chinese)
        {
            Assert.Equal(chinese, LanguageDetector.IsChineseCode(code));
        }

        /// <summary>
        /// Given lists replace the defaults; null or all-empty lists fall back to them.
        /// </summary>
        [Theory]
        [InlineData("nothing", "none", false)]
        [InlineData("nothing", "MY.MOD", true)]
        [InlineData("", "none", true)]
        [InlineData(null, null, true)]
        public void DetectDefault_TakesTheGivenLists_ElseTheDefaults(string keyword, string guid, bool chinese)
        {
            // Registered straight into BepInEx's plugin table, with a Chinese name and a lowercase
            // GUID, for the lists to match against.
            Chainloader.PluginInfos["my.mod"] = new PluginInfo { Metadata = new BepInPlugin("my.mod", "我的中文模组", "1.0.0") };

            // The uppercase MY.MOD matching my.mod shows the GUID comparison ignores case; an
            // all-empty or null list falls back to defaults, which match this plugin.
            Assert.Equal(chinese, LanguageDetector.DetectDefault(
                keyword == null ? null : new[] { keyword },
                guid == null ? null : new[] { guid }));
        }

        [Fact]
        public void GameLocaleReadAfterLoad_SwitchesToChinese()
        {
            Load();
            _host.SetLocale("zh-CN");

            // Three frames let the plugin notice the locale change and rewrite the display
            // language in the file.
            _host.RunFrames(3);

            Assert.True(TelsaTorPlugin.UseChinese());
            Assert.Contains("显示语言 = 中文", ConfigText);
            Assert.Contains("已根据游戏内语言设置自动切换为中文。", _log.ToString());
        }

        /// <summary>
        /// Only the first locale read is followed, and none after 20 s.
        /// </summary>
        [Theory]
        [InlineData("en-US", 3)]
        [InlineData(null, 210)]
        public void GameLocale_IsFollowedOnce_AndFor20SecondsAtMost(string firstLocale, int frames)
        {
            Load();
            if (firstLocale != null)
            {
                _host.SetLocale(firstLocale);
            }
            _host.RunFrames(frames);
            _host.SetLocale("zh-CN");

            _host.RunFrames(3);

            Assert.False(TelsaTorPlugin.UseChinese());
        }

        [Fact]
        public void Settings_StayEqualInBothLanguages_AndThePageListsTheDisplayLanguage()
        {
            Load();
            // Setting through the Chinese key must also change the English line, which the
            // assertion below checks.
            Set("致命传输", "false");
            Set("Siphon Mode", "平均分血量");
            // Mod Version is read-only; the page still shows 1.0.3 after this write.
            Set("Mod Version", "9.9.9");

            Assert.Contains("Lethal Transfer = false", ConfigText);
            Assert.Contains("生命虹吸模式 = 平均分血量", ConfigText);
            Assert.Equal(new[] { "Display Language = English", "Mod Name = Health Siphon", "Mod Version = 1.0.3", "Mod Enabled = true",
                "Siphon Mode = 平均分血量", "Transfer Rate Multiplier = 1", "Lethal Transfer = false" }, _host.RepoConfigPage());

            Set("Display Language", "中文");

            Assert.True(TelsaTorPlugin.UseChinese());
            Assert.Equal(new[] { "显示语言 = 中文", "模组名称 = 生命虹吸", "模组版本号 = 1.0.3", "模组启用 = true",
                "生命虹吸模式 = 平均分血量", "血量传输倍率 = 1", "致命传输 = false" }, _host.RepoConfigPage());
        }

        [Fact]
        public void EditedFile_TheEnglishLineWins_AndReadOnlyValuesArePutBack()
        {
            // The English and Chinese Lethal Transfer lines disagree, and Mod Name has been edited
            // by hand.
            WriteConfig("[A.Mod Info]\nMod Version = 1.0.3\nMod Name = Other\n[C.Health Siphon]\nLethal Transfer = false\n[C.生命虹吸]\n致命传输 = true\n");

            Load();

            Assert.Contains("致命传输 = false", ConfigText);
            Assert.Contains("Mod Name = Health Siphon", ConfigText);
        }

        [Fact]
        public void Unload_RemovesEveryPatch_AndClearsInstance()
        {
            Load();

            _host.Unload();

            // No method patched by Harmony may still list any owner once the plugin is unloaded.
            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
            Assert.Null(TelsaTorPlugin.Instance);
        }
    }
}

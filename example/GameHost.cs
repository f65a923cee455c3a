using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOConfig;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace TelsaTor.Example
{
    /// <summary>
    /// The host's part, over the stand-ins in stubs/: what BepInEx and the game do around the
    /// plugin. The example and the tests share it.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Naming REPOConfig's type loads its assembly before the plugin, as BepInEx loads every
        /// plugin's assembly first. Its menu calls this method each time it opens.
        /// </summary>
        private readonly MethodInfo _repoConfigEntries = AccessTools.Method(typeof(ConfigMenu), "GetModConfigEntries");

        private readonly List<GameObject> _objects = new List<GameObject>();

        /// <summary>
        /// A new game: no plugin loaded, offline, no level and no locale yet.
        /// </summary>
        public GameHost()
        {
            Chainloader.PluginInfos.Clear();
            GameManager.multiplayer = false;
            PhotonNetwork.IsMasterClient = false;
            RunManager.instance = null;
            LocalizationManager.instance = null;
            LocalizationSettings.SelectedLocale = null;
        }

        public TelsaTorPlugin Plugin { get; private set; }
        public PlayerAvatar Owner { get; private set; }
        public PlayerHealthGrab HealthPoint { get; private set; }
        public List<PhysGrabber> Grabbers { get; } = new List<PhysGrabber>();

        /// <summary>
        /// Lists the plugins loaded before this one, then loads it as BepInEx does.
        /// </summary>
        public void Load(IEnumerable<string> loadedBefore)
        {
            foreach (string guid in loadedBefore)
            {
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            }
            Plugin = Make().AddComponent<TelsaTorPlugin>();
            Chainloader.PluginInfos[TelsaTorPlugin.PluginGuid] = new PluginInfo
            {
                Metadata = typeof(TelsaTorPlugin).GetCustomAttribute<BepInPlugin>(),
                Instance = Plugin
            };
        }

        /// <summary>
        /// Sets the game's language, both in Unity's localization and in the game's own manager.
        /// </summary>
        public void SetLocale(string code)
        {
            Locale locale = new Locale { Identifier = new LocaleIdentifier(code) };
            LocalizationSettings.SelectedLocale = locale;
            LocalizationManager.instance = Make().AddComponent<LocalizationManager>();
            LocalizationManager.instance.ActiveLocale = new GameLocale { LocaleReference = locale };
        }

        /// <summary>
        /// The owner's health point, following the owner, held by one player per health given;
        /// the first of them is the local player.
        /// </summary>
        public void BuildLevel(bool shop, int ownerHealth, IEnumerable<int> grabberHealths)
        {
            RunManager.instance = Make().AddComponent<RunManager>();
            RunManager.instance.levelIsShop = shop;
            Owner = MakePlayer(ownerHealth);

            HealthPoint = Make().AddComponent<PlayerHealthGrab>();
            HealthPoint.playerAvatar = Owner;
            HealthPoint.followTransform = Owner.transform;
            HealthPoint.hideTransform = Make().transform;
            HealthPoint.hideCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            HealthPoint.physCollider = HealthPoint.gameObject.AddComponent<Collider>();
            HealthPoint.staticGrabObject = HealthPoint.hideTransform.gameObject.AddComponent<StaticGrabObject>();

            foreach (int health in grabberHealths)
            {
                PlayerAvatar player = MakePlayer(health);
                PhysGrabber grabber = player.gameObject.AddComponent<PhysGrabber>();
                grabber.playerAvatar = player;
                grabber.isLocal = Grabbers.Count == 0;
                grabber.grabbed = true;
                grabber.holding = HealthPoint.staticGrabObject;
                HealthPoint.staticGrabObject.playerGrabbing.Add(grabber);
                Grabbers.Add(grabber);
            }
        }

        /// <summary>
        /// Frames of 0.1 s each.
        /// </summary>
        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame(0.1f);
            }
        }

        /// <summary>
        /// What REPOConfig's page for this plugin lists, as "Key = Value" lines.
        /// </summary>
        public List<string> RepoConfigPage()
        {
            Dictionary<string, ConfigEntryBase[]> pages = (Dictionary<string, ConfigEntryBase[]>)_repoConfigEntries.Invoke(null, null);
            return pages[TelsaTorPlugin.PluginName].Select(entry => $"{entry.Definition.Key} = {entry.GetSerializedValue()}").ToList();
        }

        /// <summary>
        /// Destroys the plugin's object and the level.
        /// </summary>
        public void Unload()
        {
            foreach (GameObject gameObject in _objects)
            {
                Object.Destroy(gameObject);
            }
        }

        private GameObject Make()
        {
            GameObject gameObject = new GameObject();
            _objects.Add(gameObject);
            return gameObject;
        }

        private PlayerAvatar MakePlayer(int health)
        {
            PlayerAvatar player = Make().AddComponent<PlayerAvatar>();
            player.playerHealth = player.gameObject.AddComponent<PlayerHealth>();
            player.playerHealth.health = health;
            return player;
        }
    }
}

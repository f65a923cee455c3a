// Stand-in for the game's own assembly (Assembly-CSharp.dll), which is not served by any registry:
// only the types and members that the plugin and the example host use. The game's own
// PlayerHealthGrab.Update and StaticGrabObject.OnDisable are not rebuilt and stay empty.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// The health point on a player that teammates grab; the plugin reads its last five fields by name.
/// </summary>
public class PlayerHealthGrab : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform hideTransform;
    public AnimationCurve hideCurve;
    public Transform followTransform;

    public StaticGrabObject staticGrabObject;
    public Collider physCollider;
    public bool colliderActive = true;
    public float grabbingTimer;
    public float hideLerp;

    private void Update()
    {
    }
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    private void OnDisable()
    {
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void HealOther(int healAmount, bool effect)
    {
        health = Math.Min(health + healAmount, maxHealth);
    }

    public void HurtOther(int damage, Vector3 hurtPosition)
    {
        health = Math.Max(health - damage, 0);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public bool isTumbling;
    public bool isDisabled;

    /// <summary>
    /// How often this player has been told that it healed a teammate; the game shows an effect.
    /// </summary>
    public int healedOtherCount;

    public void HealedOther()
    {
        healedOtherCount++;
    }
}

/// <summary>
/// A player's grab; holding is the health point it holds, if any.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
    public bool grabbed;
    public PlayerAvatar playerAvatar;
    public StaticGrabObject holding;

    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        holding?.playerGrabbing.Remove(this);
        holding = null;
        grabbed = false;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsShop;
    public bool levelIsArena;
}

public static class SemiFunc
{
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelIsShop;

    public static bool RunIsArena() => RunManager.instance != null && RunManager.instance.levelIsArena;
}

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set by the host when it plays in a room of several players.
    /// </summary>
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

/// <summary>
/// The game's own language setting, which the plugin reads by name.
/// </summary>
public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public GameLocale ActiveLocale;
}

public class GameLocale
{
    public Locale LocaleReference;
}

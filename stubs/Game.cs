// Stand-in for the game's own classes (R.E.P.O., global namespace): its clown trap valuable, plainly, with
// only the members that the plug-in, the example and the tests call. Sounds, enemy investigate calls and
// explosions are printed. The private fields that the plug-in reads by name keep their names and types, and
// the methods that it patches are not inlined.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

#pragma warning disable CS0414 // private fields that only the plug-in reads, by name

public static class SemiFunc
{
    // The game mode, set by the host: single player, or multiplayer as master client or as a client.
    public static bool multiplayer;
    public static bool masterClient;

    public static bool IsMultiplayer()
    {
        return multiplayer;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !multiplayer || masterClient;
    }
}

public class Sound
{
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        Console.WriteLine("[Sound] Play at " + position + " volume x" + volumeMultiplier + " falloff x" + falloffMultiplier +
            " offscreen volume x" + offscreenVolumeMultiplier + " offscreen falloff x" + offscreenFalloffMultiplier);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    private void Awake()
    {
        instance = this;
    }

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        Console.WriteLine("[EnemyDirector] SetInvestigate at " + position + " radius " + radius + " pathfindOnly " + pathfindOnly);
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    private void Start()
    {
        DollarValueSetLogic();
    }

    // The game rolls the value from the valuable's preset; each valuable of this stand-in is worth $1000.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet)
        {
            return;
        }

        dollarValueOriginal = 1000f;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public Vector3 centerPoint;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float durability = 100f;
    public float fragility = 50f;
    public float fragilityMultiplier = 1f;
    public bool destroyDisable = true;
    public bool indestructibleBreakEffects;
    private float indestructibleSpawnTimer = 5f;
}

public class HurtCollider : MonoBehaviour
{
    public int playerDamage;
    public int enemyDamage;
    public float playerHitForce;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float enemyHitForce;
    public float enemyHitTorque;
    public float physHitForce;
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;

    // The explosion goes off in its first frame, with what its hurt collider holds by then.
    private void Start()
    {
        if (HurtCollider == null)
        {
            Console.WriteLine("[Explosion] at " + transform.position + ": particles only, no damage");
        }
        else
        {
            Console.WriteLine("[Explosion] at " + transform.position + ": playerDamage " + HurtCollider.playerDamage +
                " enemyDamage " + HurtCollider.enemyDamage + " playerHitForce " + HurtCollider.playerHitForce +
                " playerTumbleForce " + HurtCollider.playerTumbleForce + " playerTumbleTorque " + HurtCollider.playerTumbleTorque +
                " enemyHitForce " + HurtCollider.enemyHitForce + " enemyHitTorque " + HurtCollider.enemyHitTorque +
                " physHitForce " + HurtCollider.physHitForce);
        }
        Destroy(gameObject);
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f)
    {
        ParticlePrefabExplosion explosion = new GameObject("Explosion").AddComponent<ParticlePrefabExplosion>();
        explosion.transform.position = position;
        if (!onlyParticleEffect)
        {
            float force = 10f * size * forceMulti;
            explosion.HurtCollider = explosion.gameObject.AddComponent<HurtCollider>();
            explosion.HurtCollider.playerDamage = damage;
            explosion.HurtCollider.enemyDamage = enemyDamage;
            explosion.HurtCollider.playerHitForce = force;
            explosion.HurtCollider.playerTumbleForce = force;
            explosion.HurtCollider.playerTumbleTorque = force;
            explosion.HurtCollider.enemyHitForce = force;
            explosion.HurtCollider.enemyHitTorque = force;
            explosion.HurtCollider.physHitForce = force;
        }
        return explosion;
    }
}

public class ClownTrap : MonoBehaviour
{
    public bool trapActive;
    public bool trapTriggered;
    public Transform Center;
    public Sound NoseSqeak = new Sound();

    private int WarningCount = 2;
    private bool CountDownActive;
    private AudioSource previousAudioSource;

    // The game sets the trap up here; the stand-in has nothing to set up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // A press of the nose: it squeaks, then counts a warning down or, with none left, starts the countdown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivate()
    {
        if (trapTriggered)
        {
            return;
        }

        NoseSqeak.Play(transform.position);
        if (WarningCount > 0)
        {
            WarningCount--;
            return;
        }

        trapTriggered = true;
        trapActive = true;
        CountDownActive = true;
        previousAudioSource = gameObject.AddComponent<AudioSource>();
        Console.WriteLine("[ClownTrap] Countdown started on " + gameObject.name);
        StartCoroutine(CountDown());
    }

    private IEnumerator CountDown()
    {
        yield return new WaitForSeconds(3f);
        CountDownActive = false;
        TrapStop();
    }

    // The game's own explosion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStop()
    {
        trapActive = false;
        previousAudioSource.Stop();
        GetComponent<ParticleScriptExplosion>().Spawn(transform.position, 1.5f, 100, 300, 1f, false, false, 1f);
        GetComponent<PhysGrabObject>().dead = true;
    }
}

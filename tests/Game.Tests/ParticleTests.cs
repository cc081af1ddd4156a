/*
 * Tests the particle manager's pooling from three sides: a helicopter's looping wind effect is
 * taken from the pool when the vehicle is enabled and handed back when it is disabled; a one-shot
 * effect makes new instances only while the earlier ones are still playing; and a timer replays a
 * particle on a fixed period. ParticlePrefab builds a one-second effect and registers it as a
 * resource. Pooled reads back every particle held under the manager, whether or not its object is
 * active, so the tests can count instances.
 */
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Particle effects: vehicles' and one-shot effects taken from the particle manager's pool and given back, and timed replays.
/// </summary>
public class ParticleTests : GameTest
{
    /// <summary>A particle prefab with one system lasting a second, as a prefab asset is: inactive, in no scene.</summary>
    private static BaseParticle ParticlePrefab(bool bLoop)
    {
        GameObject go = new GameObject("Effect");
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.loop = bLoop;
        main.duration = 1f;
        BaseParticle prefab = go.AddComponent<BaseParticle>();
        Engine.AddResource("Effect", go);
        return prefab;
    }

    private static BaseParticle[] Pooled()
    {
        // Passing true includes inactive children, so parked instances are counted as well as
        // playing ones.
        return ParticleManager.Instance.GetComponentsInChildren<BaseParticle>(true);
    }

    [Fact]
    public void HelicopterWindPopsItsEffectFromTheManagerAndPushesItBackForTheNextFlight()
    {
        BaseParticle prefab = ParticlePrefab(true);
        PlayerHelicopterWindParticle wind = new GameObject("Helicopter").AddComponent<PlayerHelicopterWindParticle>();
        Set(wind, "windParticlePrefab", prefab);

        // What PlayerVehicle.SetVehicleEnabled calls on its IPlayerVehicleEnableChanged parts.
        wind.OnVehicleEnabledChanged(true);
        BaseParticle instance = Get<BaseParticle>(wind, "windParticleInstance");
        Assert.True(instance);
        Assert.NotSame(prefab, instance);
        // Two frames pass with the effect out, so giving it back is checked on a running instance
        // and not on one just taken.
        Engine.Step(2);

        wind.OnVehicleEnabledChanged(false);
        Assert.Null(Get<BaseParticle>(wind, "windParticleInstance"));
        // Once given back, the pool holds exactly the instance the helicopter had, and the
        // helicopter's field is cleared.
        Assert.Equal(new[] { instance }, Pooled());

        wind.OnVehicleEnabledChanged(true);
        // The next enable gets the same pooled instance back instead of making another.
        Assert.Same(instance, Get<BaseParticle>(wind, "windParticleInstance"));
    }

    [Fact]
    public void OneShotPlaysAtItsSpawnAndItsInstanceIsReusedOnlyOnceItHasRunOut()
    {
        Transform spawn = new GameObject("Spawn").transform;
        spawn.position = new Vector3(1f, 2f, 3f);
        BaseParticleInstance oneShot = new BaseParticleInstance { spawnTransform = spawn, particlePrefab = ParticlePrefab(false) };

        oneShot.PopPlayPush();
        BaseParticle first = Assert.Single(Pooled());
        Assert.True(first.IsPlaying());
        Assert.Equal(spawn.position, first.transform.position);

        // The first instance is still inside its one-second run, so this call has to make a second
        // one.
        oneShot.PopPlayPush();
        Assert.Equal(2, Pooled().Length);

        // 70 frames at 60 a second is about 1.17 s, past the 1 s duration of both instances, so
        // the next call reuses one of them: the count stays at 2 and exactly one plays.
        Engine.Step(70);
        oneShot.PopPlayPush();
        Assert.Equal(2, Pooled().Length);
        Assert.Single(Pooled(), particle => particle.IsPlaying());
    }

    [Fact]
    public void PlayTimerReplaysItsParticleEveryPeriod()
    {
        GameObject go = new GameObject("Fountain");
        // The object stays inactive until the timer's data is set, so the timer does not start
        // without its period.
        go.SetActive(false);
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.loop = false;
        main.duration = 0.5f;
        BaseParticle particle = go.AddComponent<BaseParticle>();
        Set(go.AddComponent<BaseParticlePlayTimer>(), "timerData", new PlayParticleTimerData { seconds = 2f });
        go.SetActive(true);

        // Trace with a 2 s period and a 0.5 s run: at 60 frames (1 s) nothing plays; at 122 frames
        // (about 2.03 s) it plays; at 182 frames (about 3.03 s) the 0.5 s run has ended; at 244
        // frames (about 4.07 s) the second period has replayed it.
        Engine.Step(60);
        Assert.False(particle.IsPlaying());
        Engine.Step(62);
        Assert.True(particle.IsPlaying());
        Engine.Step(60);
        Assert.False(particle.IsPlaying());
        Engine.Step(62);
        Assert.True(particle.IsPlaying());
    }
}

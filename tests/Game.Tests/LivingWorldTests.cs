using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The living world: animals, seagulls and the island's monsters, the road traffic and its lights, buses, and the
/// parks' and funfair's rides and toys.
/// </summary>
public class LivingWorldTests : GameTest
{
    static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>The host's player with its character standing in the world (the start's prefabs).</summary>
    static PlayerController Player(int money = 0)
    {
        Prefabs.Register();
        PlayerController player = HostPlayer(money);
        player.ServerSpawnPlayerCharacter(Resources.Load<GameObject>("Game/Prefabs/Player/Characters/PlayerCharacter.prefab").GetComponent<PlayerCharacter>());
        Engine.Step(30);
        return player;
    }

    static Collider Body(PlayerController player) => player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

    /// <summary>A ferris wheel whose wheel turns round its centre 10 above the base, with a kart hanging at its bottom.</summary>
    [Fact]
    public void FerrisWheelSwitchedOnCarriesItsKartRoundForAMinuteThenStops()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        GameObject go = new GameObject("FerrisWheel");
        go.SetActive(false);
        FerrisWheel wheel = go.AddComponent<FerrisWheel>();
        Rigidbody wheelBody = Child(go, "Wheel", new Vector3(0f, 10f, 0f)).gameObject.AddComponent<Rigidbody>();
        Rigidbody kart = Child(go, "Kart", Vector3.zero).gameObject.AddComponent<Rigidbody>();
        Set(wheel, "wheelRigidbody", wheelBody);
        Set(wheel, "kartsRigidbody", new[] { kart });
        go.SetActive(true);
        Engine.Step(1);

        wheel.ToggleEnabled();
        Engine.Step(180); // 3 s at 10 degrees a second: the kart has swung 30 degrees back round the centre
        Assert.InRange(kart.position.y, 1.2f, 1.5f);
        Assert.InRange(kart.position.z, -5.2f, -4.8f);

        Engine.Step(3480); // to 61 s
        Vector3 stopped = kart.position;
        Engine.Step(60);
        Assert.Equal(stopped, kart.position);
        Assert.Empty(exceptions);
    }
}

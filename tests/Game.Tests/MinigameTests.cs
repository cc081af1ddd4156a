using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The arcade and the minigames: arcade rounds and scores, the quiz, disco and race jobs, football, crazy golf, the
/// temple puzzles and the ancient trials.
/// </summary>
public class MinigameTests : GameTest
{
    private static void Host()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
    }

    /// <summary>A body that touches things: a collider on a moving rigidbody.</summary>
    private static Collider Body(string name, Vector3 position = default)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        return go.AddComponent<SphereCollider>();
    }

    private static Collider Trigger(Component component)
    {
        BoxCollider box = component.gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        return box;
    }

    private static void Touch(Collider a, Collider b)
    {
        Engine.BeginContact(a, b);
        Engine.EndContact(a, b);
    }

    private static void Seconds(float seconds) => Engine.Step(Mathf.CeilToInt(seconds * 60f));

    /// <summary>A prefab of a body (rigidbody and collider): components added and fields set while it is inactive, then registered as an asset.</summary>
    private static GameObject Prefab<T>(string name, params (string field, object value)[] fields) where T : Component
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>();
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        Engine.AddResource(name, go);
        go.SetActive(true);
        return go;
    }

    /// <summary>A looping particle effect.</summary>
    private static BaseParticle Particle(string name)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<ParticleSystem>();
        return go.AddComponent<BaseParticle>();
    }

    private static ColliderTriggerEvent TriggerEvent(string name)
    {
        ColliderTriggerEvent trigger = Add<ColliderTriggerEvent>(name, ("onTriggerEnter", new ColliderTriggerUnityEvent()), ("onTriggerExit", new ColliderTriggerUnityEvent()));
        Trigger(trigger);
        return trigger;
    }

    // ---- Temple: simon says ----

    private static PuzzleTempleSymbolButton SymbolButton(char key) => Add<PuzzleTempleSymbolButton>("Button " + key, ("symbolKey", key));

    [Fact]
    public void SimonSaysRaisesAFloorPieceForEachSequenceRepeatedAndLowersThemAllOnAWrongSymbol()
    {
        Host();
        PuzzleTempleSymbolButton a = SymbolButton('a'), b = SymbolButton('b');
        Collider aTrigger = Trigger(a), bTrigger = Trigger(b), foot = Body("Foot");
        PuzzleTempleFinalRoomFloorBit first = Add<PuzzleTempleFinalRoomFloorBit>("Floor 1"), second = Add<PuzzleTempleFinalRoomFloorBit>("Floor 2");
        PuzzleTempleSimpleSimonSays simon = Add<PuzzleTempleSimpleSimonSays>("SimonSays",
            ("buttons", new[] { a, b }),
            ("sequences", new[]
            {
                new SimonSaysSequence { sequence = new[] { 'a', 'b' }, floorBit = first },
                new SimonSaysSequence { sequence = new[] { 'b', 'b', 'a' }, floorBit = second },
            }));

        Seconds(6f); // the lights show a, b
        Touch(aTrigger, foot);
        Touch(bTrigger, foot);
        Engine.Step(2);
        Assert.True(first.IsFloorRaised());
        Assert.False(second.IsFloorRaised());

        Seconds(7.5f); // the lights show b, b, a
        Touch(bTrigger, foot);
        Touch(aTrigger, foot);
        Engine.Step(2);
        Assert.False(first.IsFloorRaised());

        Seconds(6f);
        Touch(aTrigger, foot);
        Touch(bTrigger, foot);
        Seconds(7.5f);
        Touch(bTrigger, foot);
        Touch(bTrigger, foot);
        Touch(aTrigger, foot);
        Engine.Step(3);
        Assert.True(first.IsFloorRaised());
        Assert.True(second.IsFloorRaised());
        Assert.True(simon.IsCompleted());
        Assert.Empty(exceptions);
    }

    // ---- Football ----

    [Fact]
    public void FootballScoresOnlyTheGameBallAndEndsWhenASideReachesTheGoalLimit()
    {
        Host();
        ColliderTriggerEvent leftGoal = TriggerEvent("LeftGoal"), rightGoal = TriggerEvent("RightGoal");
        FootBallScoreBoard board = Add<FootBallScoreBoard>("ScoreBoard");
        BaseParticle leftWins = Particle("LeftWins"), rightWins = Particle("RightWins");
        FootballMinigame football = Add<FootballMinigame>("Football",
            ("maxGoal", (byte)2), ("leftGoalCollider", leftGoal), ("rightGoalCollider", rightGoal), ("scoreBoard", board),
            ("leftSideWinParticle", leftWins), ("rightSideWinParticle", rightWins),
            ("footballPrefab", Prefab<DynamicObject>("Football")), ("footballSpawnpoint", new GameObject("Kickoff").transform));
        Engine.Step(1);
        football.ResetMinigame();
        Engine.Step(1);

        Func<Collider> ball = () => UnityEngine.Object.FindObjectsOfType<DynamicObject>().Single(x => x.name.StartsWith("Football")).GetComponent<Collider>();
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), Body("Stray prop"));
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        Assert.Equal((0, 1), (board.GetLeftScore(), board.GetRightScore()));

        Engine.BeginContact(leftGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        Assert.Equal((1, 2), (board.GetLeftScore(), board.GetRightScore()));
        Assert.True(leftWins.IsPlaying());
        Assert.False(rightWins.IsPlaying());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<DynamicObject>().Where(x => x.name.StartsWith("Football")));

        football.ResetMinigame();
        Engine.Step(2);
        Assert.Equal((0, 0), (board.GetLeftScore(), board.GetRightScore()));
        Assert.False(leftWins.IsPlaying());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DynamicObject>().Where(x => x.name.StartsWith("Football")));
        Assert.Empty(exceptions);
    }

    // ---- Crazy golf ----

    /// <summary>A golf ball lying at position: a grabbable dynamic object.</summary>
    private static GolfBall Ball(Vector3 position)
    {
        Collider body = Body("GolfBall", position);
        body.gameObject.AddComponent<DynamicObject>();
        return body.gameObject.AddComponent<GolfBall>();
    }

    [Fact]
    public void GolfClubInAPlayersHandKnocksTheBallAwayFromWhereItHitsButALooseClubDoesNot()
    {
        Host();
        GolfBall ball = Ball(new Vector3(1f, 0f, 0f));
        Collider club = Body("GolfClub");
        club.gameObject.AddComponent<DynamicObject>();
        club.gameObject.AddComponent<GolfClub>();
        Set(club.GetComponent<GolfClub>(), "forceMultipler", 4f);
        Rigidbody ballBody = ball.GetComponent<Rigidbody>();
        Engine.Step(1);

        Touch(club, ball.GetComponent<Collider>());
        Assert.Equal(Vector3.zero, ballBody.velocity);

        GameObject hand = new GameObject("Hand");
        hand.SetActive(false);
        club.GetComponent<DynamicObject>().GetGrabbers().Add(hand.AddComponent<RagdollHandJoint>());
        Touch(club, ball.GetComponent<Collider>());
        Assert.Equal(new Vector3(2f, 0f, 0f) / ballBody.mass, ballBody.velocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BallRolledOntoTheTeeRestsOnItForASecondThenCanBeHitAgain()
    {
        Host();
        Transform spot = new GameObject("TeeSpot").transform;
        spot.position = new Vector3(0f, 1f, 0f);
        CrazyGolfTee tee = Add<CrazyGolfTee>("Tee", ("placementTransform", spot));
        GolfBall ball = Ball(new Vector3(0.3f, 1.2f, 0f));
        Rigidbody body = ball.GetComponent<Rigidbody>();
        body.velocity = new Vector3(3f, 0f, 0f);
        Engine.Step(1);

        Engine.BeginContact(Trigger(tee), ball.GetComponent<Collider>());
        Engine.Step(1);
        Assert.Equal(new Vector3(0f, 1.5f, 0f), ball.transform.position);
        Assert.Equal(Vector3.zero, body.velocity);
        Assert.True(body.isKinematic);
        Assert.False(ball.GetComponent<GrabStat>().IsGrabable());

        Seconds(1.1f);
        Assert.False(body.isKinematic);
        Assert.True(ball.GetComponent<GrabStat>().IsGrabable());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TeleporterTunnelSendsTheBallToOneOfItsExitsButLetsOtherThingsThrough()
    {
        Host();
        Transform exit = new GameObject("Exit").transform;
        exit.position = new Vector3(10f, 0f, 5f);
        GameObject tunnel = new GameObject("Tunnel");
        tunnel.SetActive(false);
        tunnel.AddComponent<StaticObject>();
        Set(tunnel.AddComponent<CrazyGolfTeleporter>(), "randomPoints", new[] { exit });
        tunnel.SetActive(true);
        GolfBall ball = Ball(Vector3.zero);
        Collider stone = Body("Stone");
        Engine.Step(1);

        Engine.BeginContact(Trigger(tunnel.GetComponent<CrazyGolfTeleporter>()), stone);
        Engine.BeginContact(tunnel.GetComponent<Collider>(), ball.GetComponent<Collider>());
        Assert.Equal(exit.position, ball.transform.position);
        Assert.Equal(Vector3.zero, stone.transform.position);
        Assert.Empty(exceptions);
    }
}

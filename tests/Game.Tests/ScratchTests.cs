using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
public class ScratchTests : GameTest
{
    readonly ITestOutputHelper o;
    public ScratchTests(ITestOutputHelper o) { this.o = o; UnityEngine.Application.logMessageReceived += (c, s, t) => o.WriteLine(t + ": " + c); }
    [Fact]
    public void S()
    {
        var t = new LivingWorldTests();
        t.TrafficSpawnsOutOfThePlayersSightOnTheRoadAndDrivesOnToTheNextNodeAndTheOneAfter();
        foreach (var n in Object.FindObjectsOfType<PlayerNPCVehicle>()) o.WriteLine("npc " + n.name + " " + n.transform.position + " " + (n.GetActiveSeat() ? n.GetActiveSeat().name : "-"));
    }
}

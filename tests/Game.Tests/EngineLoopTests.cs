/*
 * Steps the test engine frame by frame and checks what each frame leaves behind: a scaling
 * component that finishes and removes itself, a batcher whose recombine waits for a later frame,
 * and a background thread that outlives an action that throws.
 */
using System.Reflection;
using MeshCombineStudio;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class EngineLoopTests : GameTest
{
    [Fact]
    public void GrowScalesOverItsTimeInUpdateThenRemovesItself()
    {
        Grow grow = new GameObject("Grow").AddComponent<Grow>();
        Transform transform = grow.transform;
        grow.Set(0f, 2f, 1f);

        Engine.Step(30);
        Assert.InRange(transform.localScale.x, 0.9f, 1.1f);

        // 62 steps in all take it past its end, so the scale lands exactly on 2 and the component
        // is gone; Unity's bool conversion reports a destroyed object as false.
        Engine.Step(32);
        Assert.False(grow);
        Assert.Equal(Vector3.one * 2f, transform.localScale);
    }

    [Fact]
    public void FenceBatcherCombinesInStartAndRecombinesInACoroutineAtTheEndOfTheFrame()
    {
        GameObject go = new GameObject("Fences");
        MeshCombiner combiner = go.AddComponent<MeshCombiner>();
        FenceBatcher batcher = go.AddComponent<FenceBatcher>();
        Set(batcher, "meshCombiner", combiner);

        Engine.Step(1);
        Assert.False(combiner.jobSettings.useMainThread);

        // Recombine alone leaves the flag unchanged; it flips only once the next step has run.
        batcher.Recombine();
        Assert.False(combiner.jobSettings.useMainThread);

        Engine.Step(1);
        Assert.True(combiner.jobSettings.useMainThread);
    }

    [Fact]
    public void AnActionThatThrowsOnTheBackgroundThreadLeavesTheThreadRunningLaterActions()
    {
        ThreadManager.Run(() => throw new System.InvalidOperationException("no path found"));
        Engine.Step(1);
        Assert.True(System.Threading.SpinWait.SpinUntil(() => exceptions.Count > 0, 5000));

        bool ran = false;
        ThreadManager.Run(() => ran = true);
        Assert.True(System.Threading.SpinWait.SpinUntil(() => ran, 5000));
        // Still one exception, so the later action ran and added none.
        Assert.Single(exceptions);
    }
}

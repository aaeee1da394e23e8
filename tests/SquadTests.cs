using System.Linq;
using ReinforcedBots;
using UnityEngine;
using Xunit;

// Smart Advanced Atlases as squads, through the mod and the gun hook
public class SquadTests : Host
{
    private GameObject _a, _b;

    /// <summary>
    /// two robots 4 m apart, well within 15 m, so they make one squad.
    /// </summary>
    public SquadTests()
    {
        Start();
        _a = Spawn("SmartAdvancedAtlas", new Vector3(0, 0, 0));
        _b = Spawn("SmartAdvancedAtlas", new Vector3(4, 0, 0));
        Run(0.1f);
    }

    private void MoveTo(GameObject root, Vector3 at)
    {
        var offset = at - Bot<AtlasBot>(root).Position;
        foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.position += offset;
    }

    [Fact]
    public void AShotNearbySendsEachToAPlaceOfItsOwnAroundIt()
    {
        var shot = new Vector3(2, 1, 5);
        Shot(shot);
        Run(0.02f);

        AtlasBot a = Bot<AtlasBot>(_a), b = Bot<AtlasBot>(_b);
        Assert.Equal((1.5f, 1.5f), (a.Speed, b.Speed));
        Assert.NotEqual(a.CommandTarget, b.CommandTarget);
        // each has a place of its own, both on a 2.5 m ring about the shot, and a line from where
        // it stands to that place.
        Assert.All(new[] { a, b }, m => Assert.Equal(2.5f, Vector3.Distance(m.CommandTarget, shot), 3));
        var lines = Lines().Select(l => (l.GetPosition(0), l.GetPosition(1))).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains((a.Position, a.CommandTarget), lines);
        Assert.Contains((b.Position, b.CommandTarget), lines);
    }

    [Fact]
    public void OnlySquadsInHearingAnswerAShot()
    {
        // over 15 m from the pair, so a squad of its own
        var far = Spawn("SmartAdvancedAtlas", new Vector3(40, 0, 0));
        Run(0.5f);
        // the shot is 45 m from the far one and over 80 m from the pair.
        Shot(new Vector3(85, 1, 0));
        Run(0.02f);

        Assert.Equal(1.5f, Bot<AtlasBot>(far).Speed);
        Assert.Equal((0f, 0f), (Bot<AtlasBot>(_a).Speed, Bot<AtlasBot>(_b).Speed));
        Assert.Single(Lines());
    }

    [Fact]
    public void ASquadTakesFourAtMost()
    {
        foreach (var z in new[] { 3f, 6f, 9f }) Spawn("SmartAdvancedAtlas", new Vector3(0, 0, z));
        Run(0.5f);
        Shot(new Vector3(2, 1, 5));
        Run(0.02f);

        // four on a ring of their own, the fifth at the first place of a squad of its own
        var places = Lines().Select(l => l.GetPosition(1)).ToList();
        Assert.Equal(5, places.Count);
        // the fifth's first place is one already on the ring, so there are five lines but only
        // four points.
        Assert.Equal(4, places.Distinct().Count());
    }

    [Fact]
    public void ASquadHoldsAgainWhenItHasArrivedOrAfter30s()
    {
        Shot(new Vector3(2, 1, 5));
        Run(0.02f);
        // a walks onto its place; b has not moved.
        MoveTo(_a, Bot<AtlasBot>(_a).CommandTarget);
        Run(0.02f);
        Assert.Equal(1.5f, Bot<AtlasBot>(_a).Speed);   // still waiting on the other
        // the other falls: one that is down is not waited for
        MoveTo(_b, new Vector3(4, 0.15f, 0));
        Run(1f);

        // with a arrived and b down, both hold: speed 0, target at their own position, lines gone.
        Assert.All(new[] { _a, _b }, r => Assert.Equal(0f, Bot<AtlasBot>(r).Speed));
        Assert.Equal(Bot<AtlasBot>(_a).Position, Bot<AtlasBot>(_a).CommandTarget);
        Assert.Empty(Lines());

        // 29.9 s and then 0.2 s more bracket the 30 s limit for a squad still on its way.
        Shot(new Vector3(20, 1, 20));
        Run(29.9f);
        Assert.Equal(1.5f, Bot<AtlasBot>(_a).Speed);
        Run(0.2f);
        Assert.Equal(0f, Bot<AtlasBot>(_a).Speed);
    }

    [Fact]
    public void OneSentToThePoolOrDestroyedLeavesItsSquad()
    {
        var c = Spawn("SmartAdvancedAtlas", new Vector3(0, 0, 4));
        Run(0.5f);
        // one pooled and one destroyed before the shot, leaving a alone.
        _b.SetActive(false);
        Object.Destroy(c);
        Run(0.02f);
        Shot(new Vector3(2, 1, 5));
        Run(0.02f);

        Assert.Equal(0f, Bot<AtlasBot>(_b).Speed);
        // the one left has the ring to itself: the first place, ahead of the shot
        Assert.Equal(0f, Vector3.Distance(new Vector3(2, 1, 7.5f), Bot<AtlasBot>(_a).CommandTarget), 4);
        Assert.Single(Lines());
        // taking them out of the squad logs no error.
        Assert.DoesNotContain("A robot stopped", Log.ToString());
    }

    [Fact]
    public void UnloadingTheSceneClearsTheSquads()
    {
        Shot(new Vector3(2, 1, 5));
        Run(0.02f);
        Assert.Equal(2, Lines().Length);

        // unloading takes the drawn lines away at once.
        Mod.OnSceneWasUnloaded(0, "test");
        Assert.Empty(Lines());
        // the scene's robots are gone with it
        Object.Destroy(_a);
        Object.Destroy(_b);
        // with no robots left, this shot draws nothing.
        Shot(new Vector3(2, 1, 5));
        Run(0.02f);
        Assert.Empty(Lines());
    }
}

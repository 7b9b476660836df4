/*
 * Tests SimState's step hash with its per-group values, the snapshot write and read, and the
 * per-root hashes with their descriptions, all on the scene Example.BuildScene makes. The
 * constructor resets each static the scene touches and then rebuilds it. Moved wraps one change
 * and reports which hashes it shifts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

// The three jobs of SimState on the example's scene. Game state is static,
// so every test builds the scene afresh, and the tests, being in one
// class, do not run in parallel.
public class SimStateTests
{
    public SimStateTests()
    {
        // BuildScene only adds to these lists, so without clearing them a second test would see
        // four mechs, six nodes and six shapes.
        Combat.Mechs.Clear();
        Combat.NetRules = false;
        Combat.AutoEject = false;
        // A fresh eight-slot array undoes any slot an earlier test emptied or filled, such as slot
        // 2 in ReadPutsBackWhatWriteTook.
        Shots.g_shots = new Shot[8];
        Effects.g_effects = new Effects.Effect[4];
        SimLoop.Players.Clear();
        SimNodes.All.Clear();
        ShapeCollision.AllShapes.Clear();
        ShapeCollision.Colliders.Clear();
        SimState.ResetOrders();
        Example.BuildScene();
    }

    // The groups whose value a change moves, after -1 where the combined
    // hash moved.
    static List<int> Moved(Action p_change)
    {
        ulong[] before = new ulong[SimState.GroupCount];
        ulong[] after = new ulong[SimState.GroupCount];
        ulong first = SimState.Hash(0, before);
        p_change();
        List<int> moved = new List<int>();
        if (SimState.Hash(0, after) != first)
        {
            // -1 goes first so a whole result reads like { -1, 2 }: the combined hash moved, and
            // so did group 2.
            moved.Add(-1);
        }
        for (int group = 0; group < SimState.GroupCount; group++)
        {
            if (before[group] != after[group])
            {
                moved.Add(group);
            }
        }
        return moved;
    }

    [Fact]
    public void HashIsTheSameForTheSameState()
    {
        ulong[] first = new ulong[SimState.GroupCount];
        ulong[] second = new ulong[SimState.GroupCount];
        Assert.Equal(SimState.Hash(0, first), SimState.Hash(0, second));
        Assert.Equal(first, second);
        // Because no group hashes to zero on step 0, a zero in the off-step test means the group
        // was skipped.
        Assert.DoesNotContain(0UL, first);
    }

    [Fact]
    public void HashMovesWithIntsAndBoolsOnly()
    {
        // objectiveCount going from 3 to 4 moves only group 2, while the float twist moves nothing
        // at all.
        Assert.Equal(new[] { -1, 2 }, Moved(() => Combat.World.objectiveCount++));
        Assert.Equal(new[] { -1, 3 }, Moved(() => Combat.Mechs[0].running = true));
        Assert.Empty(Moved(() => Combat.Mechs[0].twist = 90f));
        // The second shot is cosmetic.
        Assert.Empty(Moved(() => Shots.g_shots[1].Type = 9));
    }

    [Fact]
    public void AutoEjectCountsOnlyWithoutNetRules()
    {
        // With NetRules off, AutoEject moves group 1; once NetRules is on, flipping it back moves
        // nothing.
        Assert.Equal(new[] { -1, 1 }, Moved(() => Combat.AutoEject = true));
        Combat.NetRules = true;
        Assert.Empty(Moved(() => Combat.AutoEject = false));
    }

    [Fact]
    public void OffStepLeavesOutWorldShapesAndNodes()
    {
        ulong[] groups = new ulong[SimState.GroupCount];
        SimState.Hash(3, groups);
        for (int group = 0; group < SimState.GroupCount; group++)
        {
            // On step 3, exactly groups 2, 7 and 8 come out as zero.
            Assert.Equal(group == 2 || group == 7 || group == 8, groups[group] == 0);
        }
    }

    [Fact]
    public void ReadPutsBackWhatWriteTook()
    {
        ulong before = SimState.Hash(0, null);
        // This is a copy, because RestoreColliders clears the live list in place and would
        // otherwise empty the expected list too.
        List<CollisionShape> colliders = new List<CollisionShape>(ShapeCollision.Colliders);
        SimNode node = SimNodes.All[0];
        MechPilot mech = Combat.Mechs[0];
        byte[] snapshot = SimState.Write();
        mech.running = true;
        mech.twist = 90f;
        SimClock.SetCurrent(121);
        SimRandom.Indexes[0] = 8;
        Shots.g_shots[0] = null;
        Shots.g_shots[2] = new Shot { Type = 5 };
        Effects.g_effects[0] = null;
        node.Position = new Vector3(9f, 9f, 9f);
        ShapeCollision.RestoreColliders(new List<CollisionShape>());

        string problem;
        Assert.True(SimState.Read(snapshot, out problem));
        Assert.Null(problem);
        Assert.Equal(before, SimState.Hash(0, null));
        Assert.False(mech.running);
        // 15 is mech 0's twist from BuildScene, 15 × (0 + 1). The test never sets liveTwist, so
        // this shows the twist that was read reached the presentation copy.
        Assert.Equal(15f, mech.liveTwist);
        Assert.Equal(120, SimClock.Current);
        Assert.Equal(7, SimRandom.Indexes[0]);
        // 1 is Tower's x from BuildScene: index 0 + 1.
        Assert.Equal(1f, node.Transform.localPosition.x);
        Assert.Equal(colliders, ShapeCollision.Colliders);
        Assert.Equal(1, Shots.g_shots[0].Type);
        Assert.True(Shots.g_shots[1].Cosmetic);
        // Slot 2 was empty when the snapshot was written, so Read must clear the shot added to it
        // afterwards.
        Assert.Null(Shots.g_shots[2]);
        Assert.NotNull(Effects.g_effects[0]);
    }

    [Fact]
    public void ReadRefusesAnotherSceneOrBrokenBytes()
    {
        byte[] snapshot = SimState.Write();
        string problem;

        Assert.False(SimState.Read(snapshot[..(snapshot.Length / 2)], out problem));
        Assert.NotNull(problem);

        // A deflated lone int is well-formed compressed data, so the failure names the content
        // rather than broken bytes.
        MemoryStream packed = new MemoryStream();
        using (DeflateStream deflate = new DeflateStream(packed, CompressionLevel.Fastest, true))
        {
            deflate.Write(BitConverter.GetBytes(1234));
        }
        Assert.False(SimState.Read(packed.ToArray(), out problem));
        Assert.Equal("not a snapshot", problem);

        Combat.Mechs.Add(new MechPilot { Player = new SceneModel.Player { Index = 2 } });
        Assert.False(SimState.Read(snapshot, out problem));
        // The snapshot held two mechs, but the scene now has three.
        Assert.StartsWith("roots differ: mechs 2/3", problem);
    }

    [Fact]
    public void RootHashesShowWhichMechParted()
    {
        List<(string, ulong)> before = SimState.RootHashes(3);
        Combat.Mechs[1].running = true;
        List<(string, ulong)> after = SimState.RootHashes(3);
        Assert.Equal(new[] { "mech 0 (Ada)", "mech 1 (Bo)" }, after.ConvertAll(sample => sample.Item1));
        // Ada's label and hash stay the same, and only Bo's hash moves.
        Assert.Equal(before[0], after[0]);
        Assert.NotEqual(before[1].Item2, after[1].Item2);
        Assert.Equal("mech 1 (Bo) " + after[1].Item2.ToString("x16"), SimState.Describe(3, "mech 1 (Bo)"));
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

// The start of SimState outside the engine: it does the host's part, making
// a small scene as the engine would when it loads one, and calls the three
// jobs as the game would.
public static class Example
{
    // Two players with a mech each, two shots (the second cosmetic), an
    // effect, a motion player, and three map nodes under one root, each
    // with a collision shape; the first two shapes are registered colliders.
    public static void BuildScene()
    {
        SceneModel world = new SceneModel { name = "World" };
        world.Players.Add(new SceneModel.Player { Index = 0, Name = "Ada" });
        world.Players.Add(new SceneModel.Player { Index = 1, Name = "Bo" });
        world.objectiveCount = 3;
        Combat.World = world;
        foreach (SceneModel.Player player in world.Players)
        {
            Combat.Mechs.Add(new MechPilot { name = player.Name, Player = player, twist = 15f * (player.Index + 1) });
        }
        Shots.g_shots[0] = new Shot { Type = 1 };
        Shots.g_shots[1] = new Shot { Type = 2, Cosmetic = true };
        Effects.g_effects[0] = new Effects.Effect();
        SimLoop.Players.Add(new MotionPlayer { Index = 0 });
        Transform root = new Transform { name = "Map" };
        string[] names = { "Tower", "Gate", "Wall" };
        for (int index = 0; index < names.Length; index++)
        {
            Transform transform = new Transform { name = names[index], parent = root };
            SimNodes.All.Add(new SimNode { Transform = transform, Position = new Vector3(index + 1f, 0f, 2f) });
            CollisionShape shape = new CollisionShape { Mesh = transform, Kind = 1, PartId = index };
            ShapeCollision.AllShapes.Add(shape);
            if (index < 2)
            {
                ShapeCollision.Colliders.Add(shape);
            }
        }
        SimClock.SetCurrent(120);
        SimRandom.Indexes[0] = 7;
    }

    static void PrintHash(int p_step)
    {
        ulong[] groups = new ulong[SimState.GroupCount];
        Console.WriteLine("hash of step {0}: {1:x16}", p_step, SimState.Hash(p_step, groups));
        for (int group = 0; group < SimState.GroupCount; group++)
        {
            Console.WriteLine("  {0,-13} {1:x16}", SimState.GroupNames[group], groups[group]);
        }
    }

    static string Slots()
    {
        List<string> slots = new List<string>();
        foreach (Shot shot in Shots.g_shots)
        {
            slots.Add(shot == null ? "-" : shot.Type + (shot.Cosmetic ? "c" : ""));
        }
        return string.Join(" ", slots);
    }

    public static void Main()
    {
        BuildScene();

        // 1. The lockstep hash, on a full step and an off step.
        PrintHash(0);
        PrintHash(3);

        // 2. Snapshot and rewind.
        ulong before = SimState.Hash(0, null);
        byte[] snapshot = SimState.Write();
        Console.WriteLine("snapshot: {0} bytes; shot slots {1}", snapshot.Length, Slots());
        MechPilot mech = Combat.Mechs[0];
        mech.running = true;
        mech.twist = 45f;
        SimClock.SetCurrent(121);
        SimRandom.Indexes[0] = 8;
        Shots.g_shots[0] = null;
        SimNodes.All[0].Position = new Vector3(9f, 9f, 9f);
        ShapeCollision.RestoreColliders(new List<CollisionShape>());
        Console.WriteLine("changed: hash equal {0}; shot slots {1}", SimState.Hash(0, null) == before, Slots());
        string problem;
        bool read = SimState.Read(snapshot, out problem);
        Vector3 shown = SimNodes.All[0].Transform.localPosition;
        Console.WriteLine("read: {0}; hash equal {1}", read, SimState.Hash(0, null) == before);
        Console.WriteLine("  mech 0: running {0}, liveTwist {1}; clock {2}; random {3}", mech.running, mech.liveTwist, SimClock.Current, SimRandom.Indexes[0]);
        Console.WriteLine("  node Tower at ({0}, {1}, {2}); colliders {3}; shot slots {4}", shown.x, shown.y, shown.z, ShapeCollision.Colliders.Count, Slots());

        // 3. Where two sessions parted: one mech's state moves.
        List<(string, ulong)> earlier = SimState.RootHashes(3);
        Combat.Mechs[1].running = true;
        List<(string, ulong)> later = SimState.RootHashes(3);
        for (int index = 0; index < later.Count; index++)
        {
            if (later[index].Item2 != earlier[index].Item2)
            {
                Console.WriteLine("moved: {0}; now {1}", later[index].Item1, SimState.Describe(3, later[index].Item1));
            }
        }

        // A harmless mistake: a snapshot read after a third mech joined.
        Combat.Mechs.Add(new MechPilot { Player = new SceneModel.Player { Index = 2, Name = "Cy" } });
        read = SimState.Read(snapshot, out problem);
        Console.WriteLine("read after a mech joined: {0}; {1}", read, problem);
    }
}

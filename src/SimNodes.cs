using System.Collections.Generic;
using UnityEngine;

// A scene object whose place the simulation owns.
public class SimNode
{
    public Transform Transform;
    public Vector3 Position;

    // The SimNodes version this node last showed.
    public int worldVersion;

    // Puts the simulated position on the transform once per version.
    public void Show()
    {
        if (worldVersion != SimNodes.Version)
        {
            Transform.localPosition = Position;
            worldVersion = SimNodes.Version;
        }
    }
}

// Every SimNode in the scene.
public static class SimNodes
{
    public static List<SimNode> All = new List<SimNode>();

    // Moved on when every node must show again.
    public static int Version;

    public static int Count
    {
        get { return All.Count; }
    }
}

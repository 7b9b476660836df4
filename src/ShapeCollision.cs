using System.Collections.Generic;
using UnityEngine;

// A collision shape on a mesh.
public class CollisionShape
{
    public Transform Mesh;
    public int Kind;
    public int Owner;
    public int PartId;
}

// Every shape in the scene, and those registered as colliders.
public static class ShapeCollision
{
    public static List<CollisionShape> AllShapes = new List<CollisionShape>();

    static readonly List<CollisionShape> s_colliders = new List<CollisionShape>();

    public static List<CollisionShape> Colliders
    {
        get { return s_colliders; }
    }

    // Makes the given shapes the registered colliders.
    public static void RestoreColliders(List<CollisionShape> p_colliders)
    {
        s_colliders.Clear();
        s_colliders.AddRange(p_colliders);
    }
}

using System.Collections.Generic;

// The fight's shared state: the scene it runs in, the live mechs and the
// rules in force.
public static class Combat
{
    public static SceneModel World;

    static readonly List<MechPilot> s_mechs = new List<MechPilot>();

    // The live mechs, in the order they joined.
    public static List<MechPilot> Mechs
    {
        get { return s_mechs; }
    }

    // Whether the rules of networked play are in force.
    public static bool NetRules;
    public static bool AutoEject;
}

// What the wreckage knows of the fight.
public static class Debris
{
    public static bool LocalMechLost;
}

// Holders of combat statics; the state walk visits what they hold.
public static class StarOrders
{
}

public static class Targeting
{
}

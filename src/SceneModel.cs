using System.Collections.Generic;
using UnityEngine;

// The loaded mission: its players and how far its objectives have come.
public class SceneModel : MonoBehaviour
{
    // A player's record, shared by the scene and the mech it drives.
    public class Player
    {
        public int Index;
        public string Name;
    }

    public List<Player> Players = new List<Player>();
    public int currentObjective;
    public int objectiveCount;
    public bool objectiveAnnounced;
}

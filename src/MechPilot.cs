using UnityEngine;

// One mech and its pilot.
public class MechPilot : MonoBehaviour
{
    public SceneModel.Player Player;

    // The simulated torso twist and gait.
    public float twist;
    public bool running;

    // Scratch copies the presentation works from; not simulation state.
    public float liveTwist;
    public bool liveRunning;

    // Catches the mech up with what a snapshot put back.
    public void AfterSnapshot()
    {
        liveTwist = twist;
        liveRunning = running;
    }
}

using System.Collections.Generic;

// A player of recorded motion.
public class MotionPlayer
{
    public int Index;
}

// Tasks waiting for their time.
public class TimedTaskList
{
}

// What the simulation loop runs each step.
public static class SimLoop
{
    public static List<MotionPlayer> Players = new List<MotionPlayer>();
    public static TimedTaskList DetachedTasks = new TimedTaskList();
}

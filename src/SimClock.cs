using Unity.Collections;

// The simulation step.
public static class SimClock
{
    public static int Current { get; private set; }

    public static void SetCurrent(int p_current)
    {
        Current = p_current;
    }
}

// Where each random stream has got to.
public static class SimRandom
{
    public static NativeArray<int> Indexes = new NativeArray<int>(4, Allocator.Persistent);
}

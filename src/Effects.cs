// The effect pool.
public static class Effects
{
    public class Effect
    {
    }

    public static Effect[] g_effects = new Effect[4];

    // Makes the pool as long as the slots given and holds an effect in
    // each slot marked used, none in the others.
    public static void MatchSlots(bool[] p_used)
    {
        System.Array.Resize(ref g_effects, p_used.Length);
        for (int slot = 0; slot < p_used.Length; slot++)
        {
            if (!p_used[slot])
            {
                g_effects[slot] = null;
            }
            else if (g_effects[slot] == null)
            {
                g_effects[slot] = new Effect();
            }
        }
    }
}

// A shot in flight, of one kind.
public class Shot
{
    public int Type;

    // Shown on every machine but only for show.
    public bool Cosmetic;
}

// The shot pool: every machine holds the same shot in the same slot.
public static class Shots
{
    public static Shot[] g_shots = new Shot[8];

    // Whether hash passes take in the shot of a filled slot: a cosmetic
    // shot is left out.
    public static bool Hashed(int p_index)
    {
        return !g_shots[p_index].Cosmetic;
    }

    // Makes the pool as long as the kinds given and holds a shot of each
    // kind in each slot, an empty slot where the kind is -1.
    public static void MatchSlots(int[] p_kinds)
    {
        System.Array.Resize(ref g_shots, p_kinds.Length);
        for (int slot = 0; slot < p_kinds.Length; slot++)
        {
            if (p_kinds[slot] == -1)
            {
                g_shots[slot] = null;
            }
            else if (g_shots[slot] == null || g_shots[slot].Type != p_kinds[slot])
            {
                g_shots[slot] = new Shot { Type = p_kinds[slot] };
            }
        }
    }
}

// The effect pool.
public static class Effects
{
    public class Effect
    {
    }

    public static Effect[] g_effects = new Effect[4];
}

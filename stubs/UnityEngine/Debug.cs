// A stand-in for the Unity engine's log: warnings go to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object p_message)
        {
            System.Console.WriteLine("Warning: " + p_message);
        }
    }
}

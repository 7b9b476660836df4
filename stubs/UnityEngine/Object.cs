// A stand-in for the Unity engine: the base of its objects and scripts,
// with only the members the game calls.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    // Here the game may make its scripts with new, as the engine would
    // when it loads a scene.
    public class MonoBehaviour : Object
    {
    }

    // Render data; the game only names it.
    public class MaterialPropertyBlock
    {
    }
}

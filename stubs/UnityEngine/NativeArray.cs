// A stand-in for the Unity engine's native arrays. Like the real one, the
// array is a struct over storage that all its copies share.
namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent,
    }

    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        public NativeArray(int p_length, Allocator p_allocator)
        {
            items = new T[p_length];
        }

        public int Length
        {
            get { return items.Length; }
        }

        public T this[int p_index]
        {
            get { return items[p_index]; }
            set { items[p_index] = value; }
        }
    }
}

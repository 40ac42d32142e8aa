// Stand-in for Il2CppSystem's generic List (the game's Il2Cpp corlib cannot be had here): a thin wrapper over
// a managed list, reached only as InteractableHost._fpGrips.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppObjectBase
    {
        private readonly global::System.Collections.Generic.List<T> items = new global::System.Collections.Generic.List<T>();

        public int Count => items.Count;

        public void Add(T item)
        {
            items.Add(item);
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }
    }
}

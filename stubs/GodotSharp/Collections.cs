// Stand-in for Godot's typed array, which the engine hands out for a node's children.
namespace Godot.Collections;

public sealed class Array<T> : List<T>
{
    public Array(IEnumerable<T> items) : base(items)
    {
    }
}

// Stand-in for the Godot engine's node tree and the controls that the mod and the game read and
// write. Nodes keep their state; nothing is drawn. A node enters the tree when it joins a parent
// that is inside a SceneTree, and its _EnterTree runs before its children's.
namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode : long
    {
        Disabled,
        Front,
        Back,
    }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private bool _insideTree;

    public StringName Name { get; set; } = new(string.Empty);

    public virtual void _EnterTree()
    {
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // Godot rejects a node that already has a parent and makes sibling names unique, but this
        // stub takes any node as it is and ignores the last two arguments.
        node._parent = this;
        _children.Add(node);
        if (_insideTree)
        {
            node.EnterTree();
        }
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        _children.Remove(childNode);
        // Negative indices clamp to the front here, while Godot counts them from the end.
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public Node GetParent() => _parent!;

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public T GetNodeOrNull<T>(NodePath path) where T : class
    {
        Node? node = this;
        foreach (var name in path.ToString().Split('/'))
        {
            // Only child names split on '/' are followed, so Godot's '..' and absolute paths give
            // null.
            node = node?._children.Find(child => child.Name.ToString() == name);
        }

        return (node as T)!;
    }

    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var child in _children)
        {
            // Only exact names match here, and owned is ignored; Godot allows * and ? wildcards
            // and, when owned is true, skips nodes without an owner.
            var found = child.Name.ToString() == pattern ? child : recursive ? child.FindChild(pattern, true, owned) : null;
            if (found != null)
            {
                return found;
            }
        }

        return null!;
    }

    public void QueueFree()
    {
        // Godot frees at the end of the frame, children included, but here only this node is
        // detached and marked freed at once.
        _parent?._children.Remove(this);
        _parent = null;
        Freed = true;
    }

    internal void EnterTree()
    {
        _insideTree = true;
        _EnterTree();
        foreach (var child in _children.ToList())
        {
            child.EnterTree();
        }
    }
}

public class Window : Node
{
}

public class SceneTree : GodotObject
{
    public SceneTree()
    {
        Root.Name = "root";
        Root.EnterTree();
    }

    public Window Root { get; } = new();
}

public class CanvasItem : Node
{
    public enum TextureFilterEnum : long
    {
        ParentNode,
        Nearest,
        Linear,
    }

    public bool Visible { get; set; } = true;

    public Material? Material { get; set; }

    public Color SelfModulate { get; set; } = Colors.White;

    public TextureFilterEnum TextureFilter { get; set; }
}

public class Node2D : CanvasItem
{
}

public class CanvasGroup : Node2D
{
}

public class AnimatedSprite2D : Node2D
{
    private bool _playing;

    public void Play(StringName? name = null, float customSpeed = 1f, bool fromEnd = false) => _playing = true;

    public void Stop() => _playing = false;

    public bool IsPlaying() => _playing;
}

public class Control : CanvasItem
{
    public enum MouseFilterEnum : long
    {
        Stop,
        Pass,
        Ignore,
    }

    public enum GrowDirection : long
    {
        Begin,
        End,
        Both,
    }

    private readonly Dictionary<string, object> _themeOverrides = new();

    public Vector2 Position { get; set; }

    public Vector2 Size { get; set; }

    public Vector2 PivotOffset { get; set; }

    public Vector2 CustomMinimumSize { get; set; }

    public float AnchorLeft { get; set; }

    public float AnchorTop { get; set; }

    public float AnchorRight { get; set; }

    public float AnchorBottom { get; set; }

    public float OffsetLeft { get; set; }

    public float OffsetTop { get; set; }

    public float OffsetRight { get; set; }

    public float OffsetBottom { get; set; }

    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;

    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

    public MouseFilterEnum MouseFilter { get; set; }

    public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font:" + name] = font;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size:" + name] = fontSize;

    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color:" + name] = color;

    public Font GetThemeFont(StringName name, StringName? themeType = null) => (GetThemeOverride("font:" + name) as Font)!;

    public int GetThemeFontSize(StringName name, StringName? themeType = null) => GetThemeOverride("font_size:" + name) as int? ?? 0;

    public Color GetThemeColor(StringName name, StringName? themeType = null) => GetThemeOverride("color:" + name) as Color? ?? default;

    private object? GetThemeOverride(string key) => _themeOverrides.GetValueOrDefault(key);
}

public class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        KeepSize,
        IgnoreSize,
    }

    public enum StretchModeEnum : long
    {
        Scale,
        Tile,
        Keep,
        KeepCentered,
        KeepAspect,
        KeepAspectCentered,
        KeepAspectCovered,
    }

    public Texture2D? Texture { get; set; }

    public ExpandModeEnum ExpandMode { get; set; }

    public StretchModeEnum StretchMode { get; set; }
}

public class NinePatchRect : Control
{
}

public class Label : Control
{
    public string Text { get; set; } = string.Empty;
}

public class RichTextLabel : Control
{
    public string Text { get; set; } = string.Empty;

    public bool BbcodeEnabled { get; set; }

    public bool FitContent { get; set; }

    public bool ScrollActive { get; set; } = true;

    public bool SelectionEnabled { get; set; }

    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public VerticalAlignment VerticalAlignment { get; set; }
}

public class TextServer : GodotObject
{
    public enum AutowrapMode : long
    {
        Off,
        Arbitrary,
        Word,
        WordSmart,
    }
}

public enum HorizontalAlignment : long
{
    Left,
    Center,
    Right,
    Fill,
}

public enum VerticalAlignment : long
{
    Top,
    Center,
    Bottom,
    Fill,
}

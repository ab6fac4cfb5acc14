// Stand-in for the Godot engine's core C# API: logging, res:// files, resources and value types.
// It keeps state only; there is no renderer. res:// resolves against the current directory.
namespace Godot;

public static class GD
{
    private static readonly Dictionary<string, Resource> Cache = new();

    public static T Load<T>(string path) where T : class
    {
        if (!Cache.TryGetValue(path, out var resource))
        {
            if (!File.Exists(ProjectSettings.GlobalizePath(path)))
            {
                PushError($"Resource file not found: {path}");
                return null!;
            }

            // Unlike Godot, which builds the resource from the file's contents, this stub only
            // checks that the file exists and makes an empty T that carries the path.
            resource = (Resource)Activator.CreateInstance(typeof(T))!;
            resource.ResourcePath = path;
            Cache[path] = resource;
        }

        return (resource as T)!;
    }

    public static void Print(string what) => Console.WriteLine(what);

    public static void PushWarning(string message) => Console.Error.WriteLine($"WARNING: {message}");

    public static void PushError(string message) => Console.Error.WriteLine($"ERROR: {message}");
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal)
            ? Path.Combine(Environment.CurrentDirectory, path["res://".Length..])
            : path;
}

public class FileAccess : RefCounted
{
    public static string GetFileAsString(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
    }
}

public class GodotObject
{
    internal bool Freed { get; set; }

    public static bool IsInstanceValid(GodotObject? instance) => instance is { Freed: false };
}

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = string.Empty;
}

public class Texture2D : Resource
{
}

public class Material : Resource
{
}

public class Font : Resource
{
}

public class Image : Resource
{
    public enum Format : long
    {
        L8,
        La8,
        R8,
        Rg8,
        Rgb8,
        Rgba8,
    }

    private Color[] _pixels = [];

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _pixels = new Color[width * height] };

    public void Fill(Color color) => Array.Fill(_pixels, color);
}

public class ImageTexture : Texture2D
{
    /// <summary>
    /// The image is ignored here, unlike Godot, which copies its pixels into the texture.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) => new();
}

public sealed class StringName
{
    private readonly string _name;

    public StringName(string name) => _name = name;

    public static implicit operator StringName(string name) => new(name);

    public override string ToString() => _name;
}

public sealed class NodePath
{
    private readonly string _path;

    public NodePath(string path) => _path = path;

    public static implicit operator NodePath(string path) => new(path);

    public override string ToString() => _path;
}

public record struct Vector2(float X, float Y)
{
    public override readonly string ToString() => $"({X}, {Y})";
}

public record struct Color(float R, float G, float B, float A = 1f)
{
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1f, 1f, 1f);

    public static Color Transparent => new(1f, 1f, 1f, 0f);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);

    public static float Min(float a, float b) => Math.Min(a, b);
}

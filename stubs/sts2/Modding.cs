// Stand-in for the game's mod loading: the attribute that marks a mod's start, and the loader that
// calls the method it names.
using System.Reflection;

namespace MegaCrit.Sts2.Core.Modding;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ModInitializerAttribute(string initializerMethod) : Attribute
{
    public string InitializerMethod { get; } = initializerMethod;
}

public static class ModLoader
{
    public static void Initialize(Assembly mod)
    {
        foreach (var type in mod.GetTypes())
        {
            if (type.GetCustomAttribute<ModInitializerAttribute>() is { } attribute)
            {
                type.GetMethod(attribute.InitializerMethod, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
                    .Invoke(null, null);
            }
        }
    }
}

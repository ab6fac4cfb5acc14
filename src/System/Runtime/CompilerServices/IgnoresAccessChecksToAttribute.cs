/*
 * Declares the IgnoresAccessChecksTo attribute locally and applies it for three assemblies, so the
 * runtime lets this code reach their non-public members.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("0Harmony")]
[assembly: IgnoresAccessChecksTo("GodotSharp")]
[assembly: IgnoresAccessChecksTo("sts2")]




namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets net48 compile `init` accessors and records; newer frameworks ship this type.</summary>
    internal static class IsExternalInit { }
}

namespace System.Runtime.CompilerServices;

// net48 lacks this type, which the compiler needs for the init accessors.
internal static class IsExternalInit { }

// Stand-in for a newer .NET API on net48/Mono: nint.Zero (the numeric IntPtr members of .NET 7).
namespace System;

internal static class NintZero
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}

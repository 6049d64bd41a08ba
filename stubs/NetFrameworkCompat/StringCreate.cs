// Stand-in for a newer .NET API on net48/Mono: string.Create(IFormatProvider, interpolated string),
// formatting the interpolation with the given provider.
namespace System;

internal static class StringCreate
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }
}

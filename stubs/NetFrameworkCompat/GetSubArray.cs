// Stand-in for a newer .NET API on net48/Mono: RuntimeHelpers.GetSubArray, which the compiler
// calls for array ranges such as buffer[..n].
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}

// Stand-in for a newer .NET API on net48/Mono: NamedPipeClientStream.Connect(TimeSpan).
namespace System.IO.Pipes;

internal static class NamedPipeClientConnect
{
    public static void Connect(this NamedPipeClientStream pipe, TimeSpan timeout) => pipe.Connect((int)timeout.TotalMilliseconds);
}

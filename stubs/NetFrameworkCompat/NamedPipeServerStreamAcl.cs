// Stand-in for a newer .NET API on net48/Mono: NamedPipeServerStreamAcl.Create and
// PipeOptions.FirstPipeInstance. net48's constructor takes the security itself and refuses the
// FirstPipeInstance bit; it marks a pipe limited to one instance as the first instance on its own.
namespace System.IO.Pipes;

internal static class NamedPipeServerStreamAcl
{
    private const PipeOptions FirstPipeInstanceBit = (PipeOptions)0x00080000;

    extension(PipeOptions)
    {
        public static PipeOptions FirstPipeInstance => FirstPipeInstanceBit;
    }

    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity) =>
        new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options & ~FirstPipeInstanceBit,
            inBufferSize, outBufferSize, pipeSecurity);
}

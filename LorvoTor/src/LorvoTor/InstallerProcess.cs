/*
 * Holds an installer process as its numeric id and its start time in UTC ticks.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using NorveRio.Pos.Desktop.Updates;

namespace LorvoTor;

internal sealed record InstallerProcess(int ProcessId, long StartedAtUtcTicks);

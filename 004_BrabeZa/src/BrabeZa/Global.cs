/*
 * Declares interop structures: a kernel-streaming property identifier (property-set GUID, Id,
 * Flags), a video proc-amp property that embeds it with a value, flags and capabilities, and a
 * sequential service status record whose current state is a ServiceState.
 */
using System;

using System.Runtime.InteropServices;

namespace BrabeZa
{
    internal struct KSPROPERTY_VIDEOPROCAMP_S
    {
        public KSIDENTIFIER Property;
        public int Value;
        public uint Flags;
        public uint Capabilities;
    }

    internal struct KSIDENTIFIER
    {
        public Guid Set;
        public uint Id;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]

    public struct ServiceStatus
    {

        public long dwServiceType;

        public ServiceState dwCurrentState;

        public long dwControlsAccepted;

        public long dwWin32ExitCode;

        public long dwServiceSpecificExitCode;

        public long dwCheckPoint;

        public long dwWaitHint;

    };
}

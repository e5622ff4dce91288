/*
 * Defines two integer enums: ServerError codes from NONE to INIT_FAILED, and ServiceState values 1
 * to 7 for the Windows service states stored in ServiceStatus.
 */
namespace BrabeZa
{
    public enum ServerError : int
    {
        NONE = 0,
        UPLOADER_AUTH = 1,
        CANNOT_BIND_PORT = 2,
        INIT_FAILED = 3,
    }

    public enum ServiceState : int
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }
}

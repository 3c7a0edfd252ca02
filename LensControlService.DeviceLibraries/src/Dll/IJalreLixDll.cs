using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService.DeviceLibraries.JalreLix.Dll;

/// <summary>
/// The functions of the native JalreLix library; JalreLixDll calls the library itself, tests may
/// give the library another implementation.
/// </summary>
public interface IJalreLixDll
{
    JalreLixDllResult jalrelix_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);
    JalreLixDllResult jalrelix_register_notification_callback(BusDeviceNotificationCallback Notification);
    JalreLixDllResult jalrelix_unregister_notification_callback(BusDeviceNotificationCallback Notification);
    JalreLixDllResult jalrelix_request(byte[] request, ref nint response);
    string jalrelix_get_utf8(nint response);
    JalreLixDllResult jalrelix_free(nint response);
    JalreLixDllResult poly_initialize_context_ex2(ref nint apiNativeContext, uint flags, byte[] filterData);
    JalreLixDllResult poly_cleanup_context(nint apiNativeContext);
    JalreLixDllResult get_logging_level(ref int logLevel);
    JalreLixDllResult set_logging_level(ref int logLevel);
    JalreLixDllResult get_log_output_path(StringBuilder logPath);
    JalreLixDllResult set_log_output_path(StringBuilder logPath);
}

/// <summary>
/// The library's notification callback; it receives one notification as UTF-8 JSON and may be
/// called on any thread.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void BusDeviceNotificationCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string notification);

/// <summary>
/// The result codes of the native library, numbered from Success = 0 in this order.
/// </summary>
public enum JalreLixDllResult
{
    Success,
    Failure,
    BufferTooSmall,
    IllegalArgument,
    NotFound,
    NotSupported,
    DataNotAvailable,
    Busy,
    UsageNotFound,
    NotImplemented,
    InvalidProductSerialNumber,
    InvalidProductBuildNumber,
    InvalidReference,
    InvalidPointer,
    InvalidHandle,
    InvalidDeviceHandle,
    InvalidDeviceApi,
    HidDeviceError,
    SystemError,
    NoMemory,
    NotEnoughMemory,
    AccessDenied,
    SharingViolation,
    Timeout,
    BladeRunnerNotSupported,
    BladeRunnerProtocolError,
    BladeRunnerResultException,
    BladeRunnerBadVersion,
    BladeRunnerCancelled,
    BladeRunnerCanRepeat,
    HidWriteError,
    HidReadError,
    IoSystemError,
    StdLibException,
    QueueCancelled,
    DeviceAlreadyExists,
    DeviceNotConnected,
    ServiceClosed,
    JsonSyntaxError,
    JsonInvalidRequestList,
    JsonInvalidRequest,
}

/// <summary> Flags of poly_initialize_context_ex2. </summary>
[Flags]
public enum JalreLixInitializeFlags : uint
{
    DISABLE_WINDOWS_HID_DRIVER = 1,
    ENABLE_BLUETOOTH = 2,
}

/// <summary> Which devices jalrelix_get_devices lists; passed as its flags. </summary>
public enum DeviceEnumerationMode
{
    Default = 0,
}

/*
 * Forwards every call one to one to the native JalreLix.dll, loaded from the relative path
 * clockwork/JalreLix.dll, through a private extern declaration paired with a public instance
 * method, so callers can go through the IJalreLixDll interface instead of static imports. The
 * calls form usage pairs: jalrelix_request yields a handle that is read with jalrelix_get_utf8 and
 * then released with jalrelix_free; poly_initialize_context_ex2 fills a context that
 * poly_cleanup_context takes back; and a notification callback is registered and later
 * unregistered. Except in jalrelix_get_utf8, native results come back unchanged as
 * JalreLixDllResult codes, with no checks or exceptions added here.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService.DeviceLibraries.JalreLix.Dll;

/// <summary>
/// JalreLix.dll wrapper
/// </summary>
internal class JalreLixDll : IJalreLixDll
{
    /// <summary>
    /// Name of the library
    /// </summary>
    private const string LibraryName = "clockwork/JalreLix.dll";

    /// <see cref="IJalreLixDll.jalrelix_get_devices(byte[], uint, ref uint, int)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_get_devices")]
    private static extern JalreLixDllResult jalrelix_get_devices_(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);
    /// <summary>
    /// This import and the two callback imports name no calling convention, so the runtime's
    /// platform default applies rather than the Cdecl used by the imports below; passing
    /// return_bytes by ref lets the native side write a value back into the caller's variable.
    /// </summary>
    public JalreLixDllResult jalrelix_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags)
        => jalrelix_get_devices_(jsBuffer,json_buffer_size, ref return_bytes, Flags);

    /// <see cref="IJalreLixDll.jalrelix_register_notification_callback(BusDeviceNotificationCallback)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_register_notification_callback")]
    private static extern JalreLixDllResult jalrelix_register_notification_callback_([MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);
    /// <summary>
    /// The delegate is marshalled as a raw function pointer, and the runtime does not keep it alive
    /// for the native side, so the caller must hold a reference to the same delegate instance until
    /// it has been unregistered.
    /// </summary>
    public JalreLixDllResult jalrelix_register_notification_callback(BusDeviceNotificationCallback Notification)
        => jalrelix_register_notification_callback_(Notification);

    /// <see cref="IJalreLixDll.jalrelix_unregister_notification_callback(BusDeviceNotificationCallback)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_unregister_notification_callback")]
    private static extern JalreLixDllResult jalrelix_unregister_notification_callback_([MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);
    /// <summary>
    /// Pass the same delegate instance that was registered, so the native side receives the same
    /// function pointer.
    /// </summary>
    public JalreLixDllResult jalrelix_unregister_notification_callback(BusDeviceNotificationCallback Notification)
        => jalrelix_unregister_notification_callback_(Notification);

    /// <see cref="IJalreLixDll.jalrelix_request(byte[], ref nint)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult jalrelix_request_(byte[] request, ref nint response);
    /// <summary>
    /// On success response holds a native handle; read it with jalrelix_get_utf8 and release it
    /// with jalrelix_free.
    /// </summary>
    public JalreLixDllResult jalrelix_request(byte[] request, ref nint response)
        => jalrelix_request_(request, ref response);

    /// <see cref="IJalreLixDll.jalrelix_get_utf8(nint)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_get_utf8", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr jalrelix_get_utf8_(nint response);
    /// <summary>
    /// PtrToStringUTF8 copies the null-terminated UTF-8 bytes into a new managed string and returns
    /// null for a zero pointer, which is turned into an empty string here; the native pointer
    /// itself is not kept, so only the copied string survives a later jalrelix_free.
    /// </summary>
    public string jalrelix_get_utf8(nint response) => Marshal.PtrToStringUTF8(jalrelix_get_utf8_(response)) ?? string.Empty;

    /// <see cref="IJalreLixDll.jalrelix_free(nint)"/>
    [DllImport(LibraryName, EntryPoint = "jalrelix_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult jalrelix_free_(nint response);
    /// <summary>
    /// Call this only after jalrelix_get_utf8 has copied the text, since the handle comes from
    /// jalrelix_request.
    /// </summary>
    public JalreLixDllResult jalrelix_free(nint response) => jalrelix_free_(response);

    /// <see cref="IJalreLixDll.poly_initialize_context_ex2(ref nint, uint, byte[])"/>
    [DllImport(LibraryName, EntryPoint = "poly_initialize_context_ex2", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult poly_initialize_context_ex2_(ref nint apiNativeContext, uint flags, byte[] filterData);
    /// <summary>
    /// The native side writes the new context into apiNativeContext through the ref; that value is
    /// what poly_cleanup_context expects later.
    /// </summary>
    public JalreLixDllResult poly_initialize_context_ex2(ref nint apiNativeContext, uint flags, byte[] filterData)
        => poly_initialize_context_ex2_(ref apiNativeContext, flags, filterData);

    /// <see cref="IJalreLixDll.poly_cleanup_context(nint)"/>
    [DllImport(LibraryName, EntryPoint = "poly_cleanup_context", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult poly_cleanup_context_(nint apiNativeContext);
    public JalreLixDllResult poly_cleanup_context(nint apiNativeContext) => poly_cleanup_context_(apiNativeContext);

    /// <see cref="IJalreLixDll.get_logging_level(ref int)"/>
    [DllImport(LibraryName, EntryPoint = "get_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult get_logging_level_(ref int logLevel);
    /// <summary>
    /// The level is exchanged through a ref int, so the native side writes the current value into
    /// the caller's variable.
    /// </summary>
    public JalreLixDllResult get_logging_level(ref int logLevel) => get_logging_level_(ref logLevel);

    /// <see cref="IJalreLixDll.set_logging_level(ref int)"/>
    [DllImport(LibraryName, EntryPoint = "set_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult set_logging_level_(ref int logLevel);
    /// <summary>
    /// This also takes a ref, so the native side can read the requested level and also write into
    /// the caller's variable.
    /// </summary>
    public JalreLixDllResult set_logging_level(ref int logLevel) => set_logging_level_(ref logLevel);

    /// <see cref="IJalreLixDll.get_log_output_path(StringBuilder)"/>
    [DllImport(LibraryName, EntryPoint = "get_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult get_log_output_path_(StringBuilder logPath);
    /// <summary>
    /// With the default Ansi character set, the StringBuilder is marshalled as a writable native
    /// buffer sized by its Capacity, so the caller must reserve enough capacity before the call for
    /// the path to fit.
    /// </summary>
    public JalreLixDllResult get_log_output_path(StringBuilder logPath) => get_log_output_path_(logPath);

    /// <see cref="IJalreLixDll.set_log_output_path(StringBuilder)"/>
    [DllImport(LibraryName, EntryPoint = "set_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern JalreLixDllResult set_log_output_path_(StringBuilder logPath);
    /// <summary>
    /// The builder's current contents are passed to native code as an Ansi string.
    /// </summary>
    public JalreLixDllResult set_log_output_path(StringBuilder logPath) => set_log_output_path_(logPath);
}

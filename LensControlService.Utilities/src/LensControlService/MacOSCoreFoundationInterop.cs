using System.Runtime.InteropServices;

namespace LensControlService;

/// <summary>
/// Runs the CoreFoundation main run loop on macOS, where the main thread must serve it while the
/// host runs on other threads. Called only on macOS.
/// </summary>
public static class MacOSCoreFoundationInterop
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFRunLoopGetMain();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopRun();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopStop(IntPtr runLoop);

    /// <summary>
    /// Blocks the calling (main) thread in the run loop until StopMainRunLoop is called; a failed
    /// host start stops the loop as well.
    /// </summary>
    public static void StartMainRunLoop(Task? hostStartTask)
    {
        hostStartTask?.ContinueWith(_ => StopMainRunLoop(), TaskContinuationOptions.NotOnRanToCompletion);
        CFRunLoopRun();
    }

    public static void StopMainRunLoop()
    {
        CFRunLoopStop(CFRunLoopGetMain());
    }
}

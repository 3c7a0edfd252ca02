using System.Text.RegularExpressions;

namespace DisplayManagerCore.Utils
{
    public static class UsbMethods
    {
        private static readonly Regex VidPidPattern = new(@"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);

        /// <summary>
        /// VID and PID as written in a device path such as "\\?\usb#vid_03f0&amp;pid_06b5#...";
        /// both null when the path (or a null path) has none.
        /// </summary>
        public static (string vid, string pid) ExtractVidPid(string devicePath)
        {
            var match = VidPidPattern.Match(devicePath ?? string.Empty);
            return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : (null, null);
        }
    }
}

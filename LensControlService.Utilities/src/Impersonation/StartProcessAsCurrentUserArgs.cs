/*
 * Input for starting a process as the current user: its command line, working directory and
 * parameter array, plus the resulting Process as output.
 */
using System.Diagnostics;

namespace LensControlService.Utilities.Impersonation
{
    public class StartProcessAsCurrentUserArgs
    {
        public string ProcessCommandLine { get; set; }
        public string ProcessWorkingDirectory { get; set; }
        public string[] Parameters { get; set; }

        // Process control output
        public Process UserProcess { get; set; }
    }
}

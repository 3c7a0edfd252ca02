/*
 * Mutable holder for an exit code and three text fields, which default to zero and empty strings.
 */
namespace LensControlService.DfuExecution
{
    public class ProcessResults
    {
        public int exitCode = 0;
        public string stdOutput = "";
        public string stdError = "";
        public string result = "";
    }
}

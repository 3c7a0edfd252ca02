/*
 * Wraps a System.Diagnostics.Process, given directly or looked up by id, exposing its name and,
 * only through IProcess, its id.
 */
namespace CallControl.Utilities;

public class Process : IProcess
{
	private readonly System.Diagnostics.Process systemProcess;

	public Process(System.Diagnostics.Process process)
	{
		systemProcess = process;
	}

	public Process(int processId)
	{
		systemProcess = System.Diagnostics.Process.GetProcessById(processId);
	}

	public string ProcessName => systemProcess.ProcessName;

	int IProcess.Id => systemProcess.Id;
}

/*
 * Lists running processes through System.Diagnostics.Process, wrapped as Process, and reduces them
 * to a case-insensitive name set; each lookup logs failures and returns an empty collection.
 */
using Microsoft.Extensions.Logging;

namespace CallControl.Utilities;

public class ProcessProvider : IProcessProvider
{
	private readonly ILogger<ProcessProvider> logger;

	public ProcessProvider(ILoggerFactory loggerFactory)
	{
		logger = loggerFactory.CreateLogger<ProcessProvider>();
	}

	public IEnumerable<string> GetProcessesNames()
	{
		try
		{
			// Duplicates collapse, so two instances of one program, or names differing only in
			// case, give one entry.
			HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
			foreach (IProcess process in GetProcesses())
			{
				string name = process.ProcessName;
				if (!string.IsNullOrEmpty(name))
				{
					_ = names.Add(name);
				}
			}

			return names;
		}
		catch (Exception ex)
		{
			if (logger.IsEnabled(LogLevel.Error))
			{
				logger.LogError(ex, "Failed to enumerate process names");
			}

			// Reached when reading any name throws, such as for a process that has exited; one
			// failure drops the whole list.
			return [];
		}
	}
	public IEnumerable<IProcess> GetProcesses()
	{
		try
		{
			// Materialising here keeps enumeration errors inside this catch instead of surfacing
			// at the caller.
			return
			[
				.. System.Diagnostics.Process.GetProcesses().Select(p => new Process(p))
			];
		}
		catch (Exception ex)
		{
			if (logger.IsEnabled(LogLevel.Error))
			{
				logger.LogError(ex, "Failed to enumerate all processes");
			}

			return [];
		}
	}

	public IEnumerable<IProcess> GetProcessesByName(string processName)
	{
		try
		{
			if (string.IsNullOrEmpty(processName))
			{
				if (logger.IsEnabled(LogLevel.Error))
				{
					logger.LogError("Failed to return list of matching processes - process name is empty");
				}

				return [];
			}

			return
			[
				.. System.Diagnostics.Process.GetProcessesByName(processName).Select(p => new Process(p))
			];
		}
		catch (Exception ex)
		{
			if (logger.IsEnabled(LogLevel.Error))
			{
				logger.LogError(ex, "Failed to return list of matching processes");
			}

			return [];
		}
	}
}

/*
 * Resolves file locations for firmware update tooling: bundled executor files in an eDfu folder
 * under the configured NuGet root, and a fixed DFU folder under the machine-wide application data
 * directory.
 */
using LensControlService.Executors;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution
{
	public class LocalDfuRepository : ILocalDfuRepository
	{
		private IOptions<ConstantsOptions> cv;

		public LocalDfuRepository(IOptions<ConstantsOptions> constantsOptions)
		{
			cv = constantsOptions;
		}
		
		public string? CheckGetBundledExecutor(ExecutorData executorId)
		{
			string filePath = Path.Combine(BundledExecutorsPath, executorId.FileName);
			if (!File.Exists(filePath)) {
				return null;
			}
			return filePath;
		}
	
		/// <summary>
		/// Throws when NugetRootPath is unset, so CheckGetBundledExecutor throws in that case
		/// instead of returning null.
		/// </summary>
		private string BundledExecutorsPath {
			get {
				string? firmwarePath = cv.Value.NugetRootPath;
				if (firmwarePath == null) {
					throw new Exception("Failed to locate local DFU repository");
				}
				return Path.Combine(firmwarePath, "eDfu");
			}
		}
		
		public string LocalDfuRepoRootPath {
			get {
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Valnenex\DFU");
			}
		}
	}
}

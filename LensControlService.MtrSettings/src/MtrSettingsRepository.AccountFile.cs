using System.IO;
using System.Linq;

namespace LensControlService.MtrSettings;

public partial class MtrSettingsRepository
{
    /// <summary>
    /// The Teams Rooms account file in the user's profile: the most recently written one in the
    /// OneAuth accounts folder, or an empty string when the folder holds none.
    /// </summary>
    private string FindUserMTRAccountFile(string userProfileDir)
    {
        var accountsFolder = Path.Combine(userProfileDir, mtrAppAccountPath);
        if (!fileSystem.DirectoryExists(accountsFolder))
        {
            return string.Empty;
        }

        return fileSystem.GetFiles(accountsFolder, "*")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault() ?? string.Empty;
    }
}

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

/// <summary>
/// The modes Lens Desktop was installed in, which an update installs it in again.
/// </summary>
public class PostInstallConfig
{
    public bool NoDataMode { get; init; }
    public bool NoUserInfoMode { get; init; }
    public bool Loginless { get; init; }
}

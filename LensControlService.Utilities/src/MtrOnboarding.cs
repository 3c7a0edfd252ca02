namespace LensControlService.Utilities;

/// <summary>
/// Onboarding state of a Microsoft Teams Room; MtrOnboardingUtilities tells the PIN-code route
/// apart.
/// </summary>
public enum MtrOnboarding
{
    Unknown,
    PinCodeSelected,
    PinCodeReceived,
    OnboardedWithPinCode,
}

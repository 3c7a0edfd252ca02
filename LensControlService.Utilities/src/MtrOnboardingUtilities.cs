/*
 * Tells whether an onboarding state is one of the three PIN-code states, from selection through
 * completed onboarding.
 */
namespace LensControlService.Utilities;

public static class MtrOnboardingUtilities
{
    public static bool IsPinCodeOnboardingPath(MtrOnboarding state)
    {
        return state == MtrOnboarding.PinCodeSelected ||
               state == MtrOnboarding.PinCodeReceived ||
               state == MtrOnboarding.OnboardedWithPinCode;
    }
}

/*
 * Result of an image check: a validity flag plus an optional failure reason.
 */
namespace LensControlService.Utilities;

public record ImageValidationResult(bool IsValid, string? FailureReason = null);

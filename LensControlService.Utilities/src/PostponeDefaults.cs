/*
 * Default allowed-postpone counts; PostponeUpdateData takes AllowUpdatePostponeTimes as its
 * default.
 */
namespace LensControlService.Utilities;

public static class PostponeDefaults
{
    public static readonly int AllowUpdatePostponeTimes = -1;
    public static readonly int AllowPostponeTimesForApplication = -1;
}

/*
 * Mutable record of a postponed update: how many postpones were used and allowed, when the current
 * postpone ends, the target version with its archive, release notes and stepped versions, and
 * flags for silent, latest, explicit-target and release-channel handling.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.Utilities;

public class PostponeUpdateData
{
    public int NumberOfPostpones {get; set;} = 0;
    public int AllowedNumberOfPostpones { get; set; } = PostponeDefaults.AllowUpdatePostponeTimes;
    public DateTime? DateWhenPostponeFinishes { get; set; } = null;
    public string Version { get; set; } = string.Empty;
    public string ArchiveUrl { get; set; } = string.Empty;
    public bool? SilentUpdateProcessed {get; set;} = false;
    public string ReleaseNotesUrl { get; set; } = string.Empty;
    /// <summary>
    /// Null rather than false by default, so "not set" can be told apart from an explicit false.
    /// </summary>
    public bool? UseLatest { get; set; } = null;
    public List<string> SteppedVersionsList { get; set; } = new();
    public bool IsExplicitTarget { get; set; } = false;
    public bool IgnorePolicyDfuAndUseReleaseChannel { get; set; } = false;
}

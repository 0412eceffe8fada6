using System;

namespace NetBarTV.Server.Models;

/// <summary>A machine's latest report as the board and the lookup endpoint show it.</summary>
internal sealed class MachineSnapshot
{
    public string MachineId { get; set; } = string.Empty;

    public string? SessionState { get; set; }

    public string? GameName { get; set; }

    /// <summary>True while the last report is younger than the registry's OfflineAfter.</summary>
    public bool AgentOnline { get; set; }

    public DateTimeOffset LastReportAt { get; set; }
}

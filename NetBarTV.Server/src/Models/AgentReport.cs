namespace NetBarTV.Server.Models;

/// <summary>What an agent posts to /api/v1/report; the JSON names are matched ignoring case.</summary>
internal sealed class AgentReport
{
    public string? MachineId { get; set; }

    /// <summary>"InUse" while a customer is on the machine; anything else counts as idle.</summary>
    public string? SessionState { get; set; }

    public string? GameName { get; set; }
}

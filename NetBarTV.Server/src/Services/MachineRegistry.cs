using System;
using System.Collections.Generic;
using System.Linq;
using NetBarTV.Server.Models;

namespace NetBarTV.Server.Services;

/// <summary>
/// Keeps the latest report of every machine with the time it came. Requests are handled in
/// parallel, so every member takes the lock.
/// </summary>
internal sealed class MachineRegistry
{
    private readonly object gate = new();
    // Ordinal: ids that differ only by case are separate machines.
    private readonly Dictionary<string, MachineSnapshot> machines = new(StringComparer.Ordinal);
    private long reportsAccepted;
    private long reportsRejected;

    public MachineRegistry(TimeSpan offlineAfter)
    {
        OfflineAfter = offlineAfter;
    }

    public TimeSpan OfflineAfter { get; }

    public long ReportsAccepted
    {
        get { lock (gate) return reportsAccepted; }
    }

    public long ReportsRejected
    {
        get { lock (gate) return reportsRejected; }
    }

    /// <summary>Returns null, and counts a rejection, when the report has no machineId.</summary>
    public MachineSnapshot? Apply(AgentReport report)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(report.MachineId))
            {
                reportsRejected++;
                return null;
            }

            var stored = new MachineSnapshot
            {
                MachineId = report.MachineId!,
                SessionState = report.SessionState,
                GameName = report.GameName,
                LastReportAt = DateTimeOffset.UtcNow
            };
            machines[stored.MachineId] = stored;
            reportsAccepted++;
            return WithOnline(stored, stored.LastReportAt);
        }
    }

    /// <summary>Every machine seen, ordered by id, with AgentOnline worked out now.</summary>
    public IReadOnlyList<MachineSnapshot> Snapshot()
    {
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            return machines.Values
                .OrderBy(m => m.MachineId, StringComparer.Ordinal)
                .Select(m => WithOnline(m, now))
                .ToList();
        }
    }

    private MachineSnapshot WithOnline(MachineSnapshot stored, DateTimeOffset now) => new()
    {
        MachineId = stored.MachineId,
        SessionState = stored.SessionState,
        GameName = stored.GameName,
        LastReportAt = stored.LastReportAt,
        AgentOnline = now - stored.LastReportAt < OfflineAfter
    };
}

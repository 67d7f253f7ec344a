using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Suppresses repeated reads of the same EPC within a time window, and collects the unique tags of an inventory cycle.
/// </summary>
public class EpcDeduplicator
{
    private readonly TimeSpan _window;
    private readonly Dictionary<string, (DateTime LastPassed, int Reads)> _tags = new();
    private HashSet<string>? _inventoryTags;
    private int _inventoryReads;
    private readonly object _lock = new();

    public EpcDeduplicator(TimeSpan window)
    {
        _window = window;
    }

    public bool ShouldProcessTag(string epc, out int readCount)
    {
        var key = epc.Trim().ToUpperInvariant();
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            if (_inventoryTags != null)
            {
                _inventoryTags.Add(key);
                _inventoryReads++;
            }

            _tags.TryGetValue(key, out var entry);
            var pass = now - entry.LastPassed >= _window;
            readCount = entry.Reads + 1;
            _tags[key] = (pass ? now : entry.LastPassed, readCount);
            return pass;
        }
    }

    public void StartInventorySession()
    {
        lock (_lock)
        {
            _inventoryTags = new HashSet<string>();
            _inventoryReads = 0;
        }
    }

    public List<string> StopInventorySession(out int totalReads)
    {
        lock (_lock)
        {
            var uniqueTags = _inventoryTags?.ToList() ?? new List<string>();
            totalReads = _inventoryReads;
            _inventoryTags = null;
            _inventoryReads = 0;
            return uniqueTags;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _tags.Clear();
            _inventoryTags = null;
            _inventoryReads = 0;
        }
    }
}

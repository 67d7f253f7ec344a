/*
 * Holds pending hardware events in an in-memory first-in-first-out queue with a size cap and
 * rewrites the whole queue to a JSON file after each change. The constructor reloads that file, so
 * unsent events survive a restart. Callers peek a batch, send it, then acknowledge that many
 * events from the head. When the queue is full, enqueueing discards the oldest event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Cloud;

/// <summary>
/// Offline local queue storing Hardware Events in %APPDATA%\BRIVARA\POSConnectAgent\offline_events.json
/// to prevent data loss during internet connectivity outages.
/// </summary>
public class OfflineQueueManager
{
    private readonly string _queueFilePath;
    private readonly int _maxQueueSize;
    private readonly ConcurrentQueue<HardwareEvent> _memoryQueue = new();
    private readonly object _fileLock = new();

    public int PendingCount => _memoryQueue.Count;
    public int MaxQueueSize => _maxQueueSize;

    public OfflineQueueManager(string? customDir = null, int maxQueueSize = 5000)
    {
        _maxQueueSize = maxQueueSize;
        // Without a custom directory, files go under the user's roaming application data folder in
        // BRIVARA\POSConnectAgent, which is created if missing.
        var dir = customDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVARA", "POSConnectAgent");
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _queueFilePath = Path.Combine(dir, "offline_events.json");
        LoadPersistedQueue();
    }

    public void Enqueue(HardwareEvent evt)
    {
        // Example: with the default cap of 5000 and 5000 pending, the next event first removes the
        // head, so the count stays 5000; the cap is checked only here, not when reloading.
        if (_memoryQueue.Count >= _maxQueueSize)
        {
            // Drop oldest if exceeding max capacity (Ring buffer behavior)
            _memoryQueue.TryDequeue(out _);
        }
        _memoryQueue.Enqueue(evt);
        // The entire queue is reserialized on every enqueue, so each write grows with the queue
        // length.
        PersistQueue();
    }

    public List<HardwareEvent> PeekBatch(int batchSize = 50)
    {
        // Enumerating a ConcurrentQueue works on a snapshot, so this removes nothing and returns
        // up to batchSize events, oldest first.
        return _memoryQueue.Take(batchSize).ToList();
    }

    public void AcknowledgeBatch(int count)
    {
        // A count larger than the pending total just empties the queue.
        for (int i = 0; i < count; i++)
        {
            _memoryQueue.TryDequeue(out _);
        }
        PersistQueue();
    }

    private void PersistQueue()
    {
        lock (_fileLock)
        {
            try
            {
                var list = _memoryQueue.ToList();
                var json = JsonSerializer.Serialize(list);
                // Write errors are swallowed, so the in-memory queue stays authoritative and the
                // file can lag behind it.
                File.WriteAllText(_queueFilePath, json);
            }
            catch (Exception)
            {
            }
        }
    }

    private void LoadPersistedQueue()
    {
        lock (_fileLock)
        {
            try
            {
                if (File.Exists(_queueFilePath))
                {
                    var json = File.ReadAllText(_queueFilePath);
                    var events = JsonSerializer.Deserialize<List<HardwareEvent>>(json);
                    if (events != null)
                    {
                        foreach (var evt in events)
                        {
                            _memoryQueue.Enqueue(evt);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If queue file is corrupted, delete it and start fresh
                try { File.Delete(_queueFilePath); } catch { }
            }
        }
    }

    public void Clear()
    {
        lock (_fileLock)
        {
            // The file is deleted along with the memory queue so a restart does not reload cleared
            // events.
            while (_memoryQueue.TryDequeue(out _)) { }
            try
            {
                if (File.Exists(_queueFilePath))
                {
                    File.Delete(_queueFilePath);
                }
            }
            catch { }
        }
    }
}

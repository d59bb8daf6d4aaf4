using System.Diagnostics.CodeAnalysis;

namespace Zenratec.Hdp.Timeback.Utils.Threading;

/// <summary>
/// A bounded first-in first-out queue whose takers can wait asynchronously for an item.
/// </summary>
public class AsyncQueue<T> : IDisposable
{
    private readonly Queue<T> queue = new();
    private readonly SemaphoreSlim available = new(0);
    private readonly int capacity;

    public AsyncQueue(int capacity)
    {
        this.capacity = capacity;
    }

    /// <summary>
    /// Adds an item, or returns false when the queue already holds capacity items.
    /// </summary>
    public bool TryAdd(T item)
    {
        lock (queue)
        {
            if (queue.Count >= capacity)
            {
                return false;
            }
            queue.Enqueue(item);
        }
        available.Release();
        return true;
    }

    public bool TryTake([MaybeNullWhen(false)] out T item)
    {
        if (!available.Wait(0))
        {
            item = default;
            return false;
        }
        lock (queue)
        {
            item = queue.Dequeue();
        }
        return true;
    }

    /// <summary>
    /// Waits for an item; throws <see cref="TimeoutException"/> when none comes within the timeout.
    /// </summary>
    public async Task<T> TakeAsync(TimeSpan timeout)
    {
        if (!await available.WaitAsync(timeout))
        {
            throw new TimeoutException();
        }
        lock (queue)
        {
            return queue.Dequeue();
        }
    }

    public void Dispose()
    {
        available.Dispose();
    }
}

/*
 * Accumulates counters for OneDrive Graph traffic using Interlocked operations, so concurrent
 * requests can update them without locks. OneDriveGraphClient feeds Record and RecordFailure.
 * Snapshot reads each counter separately, so the values are not one atomic view.
 */
using System.Net;
using BelviFen.Cloud;

namespace BelviFen.Storage.OneDrive;

public sealed class OneDriveMetrics : IProviderMetrics
{
    private long _requests, _latencyTicks, _gets, _puts, _downloaded, _uploaded, _rateLimits, _conflicts;
    internal void Record(HttpResponseMessage response, TimeSpan elapsed)
    {
        Interlocked.Increment(ref _requests);
        Interlocked.Add(ref _latencyTicks, elapsed.Ticks);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) Interlocked.Increment(ref _rateLimits);
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed) Interlocked.Increment(ref _conflicts);
    }
    /// <summary>
    /// Transport failures count as requests, so their elapsed time is included in the average
    /// latency.
    /// </summary>
    internal void RecordFailure(TimeSpan elapsed) { Interlocked.Increment(ref _requests); Interlocked.Add(ref _latencyTicks, elapsed.Ticks); }
    internal void Read(long bytes) { Interlocked.Increment(ref _gets); Interlocked.Add(ref _downloaded, bytes); }
    internal void Write(long bytes) { Interlocked.Increment(ref _puts); Interlocked.Add(ref _uploaded, bytes); }
    public ProviderMetricsSnapshot Snapshot()
    {
        var requests = Interlocked.Read(ref _requests);
        // Average latency is total ticks over all requests, for example 600 ms over 3 requests
        // gives 200 ms. With zero requests it is 0, which avoids a division by zero.
        return new ProviderMetricsSnapshot(Interlocked.Read(ref _gets), Interlocked.Read(ref _puts), Interlocked.Read(ref _downloaded), Interlocked.Read(ref _uploaded), requests == 0 ? 0 : TimeSpan.FromTicks(Interlocked.Read(ref _latencyTicks)).TotalMilliseconds / requests, 0, Interlocked.Read(ref _rateLimits), 0, Interlocked.Read(ref _conflicts));
    }
}

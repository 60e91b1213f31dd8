/*
 * Checks that disposing a started NamedPipeServerService returns promptly and does not wait out a
 * timeout.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using PrisaTo.Services;
using Xunit;

namespace PrisaTo.Tests;

public class NamedPipeServerServiceTests
{
    [Fact]
    public async Task DisposeAsync_StopsAStartedServerWithoutWaitingForItsTimeout()
    {
        var server = new NamedPipeServerService();
        server.Start();
        // Timing starts after Start, so only disposal is measured, and the failure message reports
        // the actual time.
        var watch = Stopwatch.StartNew();

        await server.DisposeAsync();

        // The listen loop ends on cancellation, well before DisposeAsync's 5 second timeout.
        Assert.True(watch.Elapsed.TotalSeconds < 4, $"DisposeAsync took {watch.Elapsed}");
    }
}

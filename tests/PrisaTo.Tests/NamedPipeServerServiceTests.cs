using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using PrisaTo.Services;
using Xunit;

namespace PrisaTo.Tests;

public class NamedPipeServerServiceTests
{
    [Fact]
    public async Task DisposeAsync_CancelsAStartedServerWithoutWaitingForItsTimeout()
    {
        var server = new NamedPipeServerService();
        var statuses = new List<NamedPipeServerService.ServerStatus>();
        server.StatusChanged += (_, status) => statuses.Add(status);
        server.Start();
        var watch = Stopwatch.StartNew();

        await server.DisposeAsync();

        Assert.True(watch.Elapsed.TotalSeconds < 4, $"DisposeAsync took {watch.Elapsed}");
        Assert.Equal(NamedPipeServerService.ServerStatus.Stopped, statuses[^1]);
    }
}

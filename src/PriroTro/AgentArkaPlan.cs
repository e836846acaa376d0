/*
 * Hosted background service that runs one AgentConnector loop with the injected configuration
 * until the host signals shutdown.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PriroTro;

public class AgentArkaPlan : BackgroundService
{
    private readonly AgentConfig _cfg;
    public AgentArkaPlan(AgentConfig cfg) => _cfg = cfg;

    protected override Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        => new AgentConnector(_cfg).CalistirAsync(stoppingToken);
}

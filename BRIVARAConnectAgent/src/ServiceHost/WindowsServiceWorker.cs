/*
 * Runs the connect service inside a hosted background worker. At startup it reads the saved
 * credentials and, when a server URL, token and last station are all present, starts a POS session
 * for that station with no shift, logging any failure instead of stopping. It then idles in
 * 30-second waits until the host asks it to stop. Disposing the worker also disposes the connect
 * service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BRIVARA.ConnectAgent.Core.Service;

namespace BRIVARA.ConnectAgent.ServiceHost
{
    public class WindowsServiceWorker : BackgroundService
    {
        private readonly ConnectAgentService _connectService;
        private readonly ILogger<WindowsServiceWorker> _logger;

        public WindowsServiceWorker(ConnectAgentService connectService, ILogger<WindowsServiceWorker> logger)
        {
            _connectService = connectService;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("BRIVARA POS Connect Agent Windows Service starting. Connector ID: {Id}", _connectService.ConnectorId);

            // Attempt to resume previous session if valid config is found
            var saved = _connectService.CredentialStore.LoadCredentials();
            // All three values must be non-blank; if any is missing, no session is resumed and the
            // worker just idles.
            if (!string.IsNullOrWhiteSpace(saved.ServerUrl) && !string.IsNullOrWhiteSpace(saved.SavedToken) && !string.IsNullOrWhiteSpace(saved.LastPosStationId))
            {
                _logger.LogInformation("Attempting auto-reconnect for station: {Station}", saved.LastPosStationId);
                try
                {
                    // This blocks before the first await, so host startup waits for this call to
                    // finish.
                    _connectService.StartPosSessionAsync(saved.LastPosStationId, null, stoppingToken).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to auto-resume POS session");
                }
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }

            _logger.LogInformation("BRIVARA POS Connect Agent Windows Service stopping.");
        }

        public override void Dispose()
        {
            // The worker owns the injected service's lifetime and disposes it before the base
            // class.
            _connectService.Dispose();
            base.Dispose();
        }
    }
}

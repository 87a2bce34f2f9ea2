/*
 * Runs a background job that periodically checks signature status through ABHSign. On start it
 * reads ABHSign:MinutesCheckSignStatus, and a non-zero value starts a timer that fires at once and
 * then repeats at that interval. Each tick builds a fresh ABHSign from the injected configuration,
 * database options, ABHService and logger, then calls Consultar. Any exception from a tick is
 * logged and swallowed, so the timer keeps firing. Stopping halts future ticks, and disposing
 * releases the timer.
 */
using ApiControllers;
using ApiObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Services
{
	public sealed class ABHSignService : IDisposable, IHostedService
	{
		/// <summary>
		/// Incremented with Interlocked because timer callbacks run on pool threads and can overlap
		/// when a run lasts longer than the period.
		/// </summary>
		private int executionCount = 0;
		private readonly ILogger<ABHSignController> _logger;
		private readonly IConfiguration _configuration;
		private readonly IOptions<DatabaseOptions> _dbOptions;
		private readonly ABHService _abhService;
		private Timer _timer;
		public ABHSignService(
				IConfiguration iconfiguration,
				IOptions<DatabaseOptions> dbOptions,
				ILogger<ABHSignController> logger,
				ABHService abhService
			)
		{
			_configuration = iconfiguration;
			_dbOptions = dbOptions;
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_abhService = abhService;
		}

		public Task StartAsync(CancellationToken stoppingToken)
		{
			_logger.LogInformation("ANHSign Service running.");

			// A missing key yields 0, which leaves the service idle with _timer null; that is why
			// StopAsync and Dispose use ?. on it. A negative value makes the Timer constructor
			// throw.
			int MinutesCheckSignStatus = _configuration.GetValue<int>("ABHSign:MinutesCheckSignStatus", 0);
			if (MinutesCheckSignStatus == 0)
			{
				return Task.CompletedTask;
			}
			_timer = new Timer(ConsultarEstadoFirmas, null, TimeSpan.Zero,
				TimeSpan.FromMinutes(MinutesCheckSignStatus));
			return Task.CompletedTask;
		}

		void ConsultarEstadoFirmas(object state)
		{
			try
			{
				var count = Interlocked.Increment(ref executionCount);
				_logger.LogInformation("ABHSignService is working. Count: {Count}", count);

				ABHSign abhSign = new ABHSign(_configuration, _dbOptions, _abhService, _logger);
				abhSign.Consultar();
			}
			catch (Exception ex)
			{
				_logger.LogError("ABHSignService.ConsultarEstadoFirmas:" + ex.ToString());
			}
		}

		Task IHostedService.StopAsync(CancellationToken cancellationToken)
		{
			_logger.LogInformation("ABHSignService Service is stopping.");
			// This prevents further ticks but does not wait for a callback that is already
			// running.
			_timer?.Change(Timeout.Infinite, 0);
			return Task.CompletedTask;
		}

		private void Dispose(bool disposing)
		{
			_timer?.Dispose();
		}
		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

}

/*
 * Runs a background job that periodically synchronises tickets and expenses through ABHTicket.
 * ABHTicket:MinutesCheckTicket sets the interval, where 0 or a missing key disables the service.
 * Each tick builds an ABHTicket that shares the injected DatabaseContext, and Configurado may sign
 * a user in. Sincronizar and then Gastos run in separate try blocks, so a failure in the first
 * still lets the second run. Whenever Configurado has set a user, that user is logged out at the
 * end, even if a step failed.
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
	public sealed class ABHTicketService : IDisposable, IHostedService
	{
		private int executionCount = 0;
		private readonly ILogger<ABHTicketController> _logger;
		private readonly IConfiguration _configuration;
		private readonly IOptions<DatabaseOptions> _dbOptions;
		/// <summary>
		/// One context instance is handed to the ABHTicket built on every tick.
		/// </summary>
		private readonly DatabaseContext _dbContext;
		private readonly ABHService _abhService;
		private Timer _timer;
		public ABHTicketService(
				IConfiguration iconfiguration,
				IOptions<DatabaseOptions> dbOptions,
				ILogger<ABHTicketController> logger,
				ABHService abhService,
			  DatabaseContext dbContext
			)
		{
			_configuration = iconfiguration;
			_dbOptions = dbOptions;
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_abhService = abhService;
			_dbContext = dbContext;
		}

		public Task StartAsync(CancellationToken stoppingToken)
		{
			_logger.LogInformation("ABHTicket Service running.");

			int MinutesCheckTicket = _configuration.GetValue<int>("ABHTicket:MinutesCheckTicket", 0);
			if (MinutesCheckTicket == 0)
			{
				return Task.CompletedTask;
			}

			_timer = new Timer(Sincronizar, null, TimeSpan.Zero,
				TimeSpan.FromMinutes(MinutesCheckTicket));
			return Task.CompletedTask;
		}

		private void Sincronizar(object state)
		{
			// Passed by reference to Configurado. The finally block logs this user out whenever it
			// was set, including when Configurado then returned false.
			User _user = null;
			try
			{
				var count = Interlocked.Increment(ref executionCount);
				_logger.LogInformation("ABHTicket Service is working. Count: {Count}", count);

				ABHTicket abhTicket = new ABHTicket(_configuration, _dbOptions, _abhService, _logger, _dbContext);

				if (!abhTicket.Configurado(ref _user))
				{
					return;
				}

				try
				{
					// Exceptions are discarded without logging so that the expense pass below
					// still runs.
					abhTicket.Sincronizar();
				}
				catch (Exception)
				{
				}

				try
				{
					// Requests status "1" expenses over a 30-day window ending today, with both
					// bounds in yyyy-MM-dd format.
					ABHTicketGastosParams paramsABH = new ABHTicketGastosParams
					{
						date_max = DateTime.Now.ToString("yyyy-MM-dd"),
						date_min = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd"),
						status = "1",
					};
					abhTicket.Gastos(paramsABH);
				}
				catch (Exception)
				{
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("ABHTicketService.Sincronizar:" + ex.ToString());
			}
			finally
			{
				// Logout failures are logged separately so they cannot escape the timer callback.
				if(_user != null)
				{
					try
					{
						_user.Logout(_user.IdEmpleado, _user.ApplicationID, _user.Equipo);
					}
					catch (Exception ex)
					{
						_logger.LogError("ABHTicketService.Sincronizar:" + ex.ToString());
					}
				}
			}
		}

		Task IHostedService.StopAsync(CancellationToken cancellationToken)
		{
			_logger.LogInformation("ABHTicket Service is stopping.");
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

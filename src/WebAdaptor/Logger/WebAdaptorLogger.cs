using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using System;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Logger
{
    /// <summary>
    /// Sets Serilog's static logger, which every manager's LOGGER writes to: the console, and the
    /// file that the setting LogFile names.
    /// </summary>
    public static class WebAdaptorLogger
    {
        public static void Configure(IConfiguration configuration)
        {
            var logConfiguration = new LoggerConfiguration()
                .MinimumLevel.Is(Enum.Parse<LogEventLevel>(configuration["LogLevel"] ?? nameof(LogEventLevel.Information), true))
                .WriteTo.Console();
            string logFile = configuration["LogFile"];
            if (!string.IsNullOrEmpty(logFile))
            {
                logConfiguration.WriteTo.File(logFile);
            }
            Log.Logger = logConfiguration.CreateLogger();
        }
    }
}

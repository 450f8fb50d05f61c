/*
 * Hosts one background worker as a Windows service, with settings from a single JSON file and logs
 * written to the Windows Event Log.
 */
using System.Diagnostics;
using System.Text;

namespace SMSServer
{
	public class Program
	{
		public static void Main(string[] args)
		{
            // Makes code-page encodings resolvable for any later encoding lookups.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			IHost host = CreateHostBuilder(args).Build();
			
			host.Run();

        }

		public static IHostBuilder CreateHostBuilder(string[] args) 
		{
			return Host.CreateDefaultBuilder(args)
					.UseWindowsService()
					.ConfigureAppConfiguration((hostingContext, config) =>
					{
						// Only this file is read, e.g. SMSServer.appsettings.json for a process
						// named SMSServer; a missing file stops startup.
						config.Sources.Clear();
						config.AddJsonFile($"{Process.GetCurrentProcess().ProcessName }.appsettings.json", optional: false, reloadOnChange: true);
					})
					.ConfigureLogging(logging =>
					{
						// The Event Log becomes the only log target, receiving Information and
						// above.
						logging.ClearProviders();
						logging.AddFilter(level => level >= LogLevel.Information).AddEventLog(new Microsoft.Extensions.Logging.EventLog.EventLogSettings()
						{
							SourceName = "UMS " + Process.GetCurrentProcess().ProcessName,
						});
                    }) 
					.ConfigureServices((hostContext, services) =>
					{
						services.AddHostedService<Worker>();
					});
		}
	}

}

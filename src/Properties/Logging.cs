/*
 * Routes plugin log messages and performance-log requests to services fetched from MapsServices,
 * stamping each call with the PerseusPlugin originator so callers never pass it.
 */
using System.Diagnostics.CodeAnalysis;
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Rendario.Applications.Perseus.ProjectManager.Properties
{
	#region Log 

	static class Log
	{
		private static ILoggingService loggingService
		{
			// Resolved anew on every access; no instance is cached in a field.
			get { return MapsServices.GetService<ILoggingService>(); }
		}

		public static void Info(string logMessage)
		{
			loggingService.LogInfo(logMessage, Originator.PerseusPlugin);
		}

		/// <summary>
		/// The exception defaults to null, so an error with only a message needs no second
		/// overload.
		/// </summary>
		public static void Error(string logMessage, System.Exception exception = null)
		{
			loggingService.LogError(logMessage, Originator.PerseusPlugin, exception);
		}
	}

	#endregion

	#region Performance

	static class Performance
	{
		private static Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLoggingService PerformanceLoggingService
		{
			get { return Maps.Common.Services.MapsServices.GetService<Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLoggingService>(); }
		}

		/// <summary>
		/// Returns the IPerformanceLog the service creates; the params array is passed through
		/// unchanged after the originator.
		/// </summary>
		public static Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog Log(string tag, params string[] param)
		{
			return PerformanceLoggingService.Log(tag, Maps.Common.Services.Logging.Originator.PerseusPlugin, param);
		}
	}

	#endregion
}

/*
 * Server settings (listen URLs, limits, log level) exposed read-only, plus LoadConfig taking a
 * path.
 */
using System.Collections.Generic;

namespace HttpServer.Infrastructure
{
	public interface IHttpServerConfig
	{
		List<string> HostUrls { get; }

		int MaxUrlLength { get; }

		int ExecutionTimeout { get; }

		int MaxWorkerThreads { get; }

		string LogLevel { get; }

		void LoadConfig(string configPath);
	}
}

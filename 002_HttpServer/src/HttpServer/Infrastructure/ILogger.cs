/*
 * Logging contract with five severity levels, each taking a format string and its arguments.
 */
namespace HttpServer.Infrastructure
{
	public interface ILogger
	{
		void Debug(string format, params object[] arg);

		void Info(string format, params object[] arg);

		void Warning(string format, params object[] arg);

		void Error(string format, params object[] arg);

		void Failure(string format, params object[] arg);
	}
}

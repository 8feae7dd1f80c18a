/*
 * Declares the reporting contracts: a statistics repository for counters, timers, gauges,
 * histograms and samples, and a disposable timer that labels and times a task. It also declares
 * repositories for current tasks and recently viewed documents, an aggregator of metric totals, a
 * settable service-health flag and a streamed HTTP response type. Task repositories take
 * IStatisticsTimer instances, so a timer also serves as the record of a running task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MySystem.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Domain;
using Service.Infrastructure;
using static System.FormattableString;
using MiveNia;
using MySystem.Web;


#region StatisticsRepository

#region interface

interface IStatisticsRepository
{
	void AddSample(string id, double sample);

	/// <summary>
	/// When value is omitted it is 1, so a bare call counts one occurrence.
	/// </summary>
	void SendCounter(string statName, int value = 1);

	bool SendingIsEnabled { get; }

	void SendTimer(string statName, int milliseconds);

	void SendGauge(string statName, double gauge);

	void SendHistogram(string statName, int value);

	void LogStatistics();

	/// <summary>
	/// Takes a window in minutes and three flags. Their effect on the returned Metrics is left to
	/// the implementation.
	/// </summary>
	Metrics GetCurrentAndRecentHistory(int minutes, bool aligned, bool includeCurrent, bool createGroupings);
}

#endregion
#endregion // StatisticsRepository

#region StatisticsTimer

#region interface

/// <summary>
/// Disposable, so a timed unit of work can be wrapped in a using block. Begin has an overload that
/// takes a second failableId alongside the id.
/// </summary>
interface IStatisticsTimer : IDisposable
{
	void Begin(string id);

	void Begin(string id, string failableId);

	void RefineId(string idSuffix);

	void LabelAsExternalTask(string taskName, string taskParameters, string metricName);

	void LabelAsInternalTask(string taskName, string taskParameters, string metricName = null);

	void LabelAsSuccessful();

	void AssociateWithViewingSession(ViewingSession viewingSession);

	string Id { get; }

	string TaskName { get; }

	string TaskParameters { get; }

	double GetElapsedSeconds();
}

#endregion
#endregion // StatisticsTimer

#region HttpRequest

#region IServiceState

namespace Service.Domain
{
	interface IServiceState
	{
		/// <summary>
		/// The only member has a setter, so any holder of this interface can mark the service as
		/// unhealthy or healthy again.
		/// </summary>
		bool ServiceIsUnhealthy { get; set; }
	}
}

#endregion
#region StreamedHttpResponse

#region interface

namespace Service.Domain
{
	/// <summary>
	/// Exposes the IServiceHttpRequest that produced it, together with status, headers and the body
	/// stream. IsSuccessStatusCode gives a bool check, while EnsureSuccessStatusCode returns
	/// nothing.
	/// </summary>
	interface IStreamedHttpResponse : IDisposable
	{
		IServiceHttpRequest RequestService { get; }
		Stream Response { get; }
		int StatusCode { get; }
		string StatusDescription { get; }
		IDictionary<string, string> Headers { get; }
		bool IsSuccessStatusCode { get; }
		void EnsureSuccessStatusCode();
	}
}

#endregion
#endregion // StreamedHttpResponse
#endregion // HttpRequest

#region TaskRepository
#region ScopedTask

#region interface
/// <summary>
/// Each notification takes the IStatisticsTimer itself as the task.
/// </summary>
interface ITaskRepository
{
	void TaskHasStarted(IStatisticsTimer task);
	void TaskHasEnded(IStatisticsTimer task);
	void MarkTaskAsExternal(IStatisticsTimer task);
	void MarkTaskAsInternal(IStatisticsTimer task);
}

#endregion
#endregion ScopedTask
#endregion TaskRepository

#region CurrentTaskRepository
#region CurrentTask

#region interface

namespace ServiceHost.HttpHandlers.MiveNia
{
	interface ICurrentTaskRepository
	{
		void Add(IStatisticsTimer statisticsTimer);

		void Remove(IStatisticsTimer statisticsTimer);

		IEnumerable<CurrentTask> ReadAllTasks();
	}
}

#endregion
#endregion CurrentTask
#endregion CurrentTaskRepository
#region RecentDocumentRepository
#region HistoricalViewingSession

#region interface

/// <summary>
/// Both query bounds and the removal cutoff are named as UTC times, so callers should pass UTC
/// values.
/// </summary>
interface IRecentDocumentRepository
{
	void AddRecentDocument(HistoricalViewingSessionData document);
	IEnumerable<HistoricalViewingSession> GetRecentDocuments(DateTime earliestViewUtcTime, DateTime lastViewUtcTime);
	void RemoveOldDocuments(DateTime cutoffUtcTime);
}

#endregion
#endregion HistoricalViewingSession
#endregion RecentDocumentRepository

#region ReportAggregator

#region interface
interface IReportAggregator
{
	/// <summary>
	/// Takes an int value added to a total kept under the metric's name.
	/// </summary>
	void AddValueToTotal(string metricName, int value);
}

#endregion
#endregion ReportAggregator

/*
 * Keeps document signals as in-memory flags that exist only inside this running process. The flags
 * are a set of "<DocumentID>|<name>" keys guarded by one lock: signalling adds a key and waiting
 * polls for it.
 */
using NLog;
using MiveNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MiveNia.InternalApi.DocumentServices
{
	class RunningInstanceStateRepository :
			IRunningInstanceStateRepository
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private readonly object mutex = new object();

		private readonly HashSet<string> booleanValues =
			new HashSet<string>();

		public RunningInstanceStateRepository()
		{
		}

		public bool SignalProperty(Document document, string propertyName)
		{
			string documentPropertyName = GetDocumentPropertyName(document, propertyName);
			lock (this.mutex)
			{
				// The check and the add happen under one lock, so exactly one caller gets true for
				// each key.
				if (this.booleanValues.Contains(documentPropertyName))
					return false;
				this.booleanValues.Add(documentPropertyName);
			}

			return true;
		}

		/// <summary>
		/// Polls every 100 ms, holding the lock only for the lookup and not while sleeping. A zero
		/// or negative timeout throws at once.
		/// </summary>
		public void WaitForPropertyToSignal(Document document, string propertyName, int timeoutMilliseconds, Action checkForCancel)
		{
			string documentPropertyName = GetDocumentPropertyName(document, propertyName);
			while (timeoutMilliseconds > 0)
			{
				lock (this.mutex)
				{
					if (this.booleanValues.Contains(documentPropertyName))
						return;
				}

				if (checkForCancel != null)
					checkForCancel();

				const int portion = 100;
				Thread.Sleep(portion);
				timeoutMilliseconds -= portion;
			}
			throw new TimeoutException("Timeout error, waiting for value '" + documentPropertyName + "'");
		}

		private string GetDocumentPropertyName(Document document, string propertyName)
		{
			// Document "abc" with property "Ready" gives the key "abc|Ready".
			return document.DocumentID + "|" + propertyName;
		}
	}
}

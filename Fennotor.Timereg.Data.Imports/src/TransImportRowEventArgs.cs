/*
 * Carries the result for one transaction-import row to event subscribers: the Import_TransMain
 * row, its TransRowStatus and any exception. All three are set once in the constructor.
 */
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.Data;
using Fennotor.Common.Utils.Logs;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data;
using Fennotor.Timereg.Data.UniT;
using System;
using System.Data.Entity;
using System.Transactions;

namespace Fennotor.Timereg.Data.Imports
{
	public class TransImportRowEventArgs : EventArgs
	{
		public Import_TransMain Row { get; protected set; }
		public TransRowStatus Status { get; protected set; }
		public Exception Exception { get; protected set; }

		public TransImportRowEventArgs(Import_TransMain row, TransRowStatus status, Exception exception)
		{
			this.Row = row;
			this.Status = status;
			this.Exception = exception;
		}
	}
}

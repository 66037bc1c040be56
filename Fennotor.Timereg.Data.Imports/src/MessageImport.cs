/*
 * Imports queued Import_Message rows. Setup opens the context and builds one handler per TypeRef
 * from a layout, and Query or ReloadData then fill CurrentData; both need Setup to have run first.
 * Import takes the shared lock held in Import_Status row 2, and only if that succeeds does
 * ImportStep2 send each unprocessed row to its handler. ImportStep2 saves the result on the row,
 * refreshes the lock's timestamp and finally releases the lock. Every outcome, including lock
 * problems, is reported through RowImported.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Fennotor.Common.Utils.Logs;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.UniT;

namespace Fennotor.Timereg.Data.Imports
{
	/// <summary>
	/// For lock and status problems not tied to a message, Row is null and Status is None.
	/// </summary>
	public class MessageImportRowEventArgs : EventArgs
	{
		public Import_Message Row { get; protected set; }
		public MessageRowStatus Status { get; protected set; }
		public Exception Exception { get; protected set; }

		public MessageImportRowEventArgs(Import_Message row, MessageRowStatus status, Exception exception)
		{
			this.Row = row;
			this.Status = status;
			this.Exception = exception;
		}
	}

	public class MessageImport
	{
		/// <summary>
		/// Database connection.
		/// </summary>
		public IUniClientConnection Connection { get; protected set; }

		/// <summary>
		/// Logger to log progress
		/// </summary>
		public Logger Logger { get; set; }

		/// <summary>
		/// Created in Setup; ReloadData and ImportStep2 use it and fail if Setup has not run.
		/// </summary>
		private UniTDbContext UniT;

		/// <summary>
		/// Dictionary of key (TypeRef) and handler instance.
		/// </summary>
		private Dictionary<int, IMessageHandler> MessageHandlers;

		/// <summary>
		/// Get change notification for every import row.
		/// </summary>
		public event EventHandler<MessageImportRowEventArgs> RowImported;

		private Func<UniTDbContext, IQueryable<Import_Message>> _Query;

		public IList<Import_Message> CurrentData { get; protected set; }
		/// <summary>
		/// Setting the query reloads CurrentData at once, so Setup must already have run.
		/// </summary>
		public Func<UniTDbContext, IQueryable<Import_Message>> Query
		{
			get { return _Query; }
			set
			{
				_Query = value;
				ReloadData();
			}
		}

		public MessageImport() : base()
		{
		}

		public MessageImport(IUniClientConnection connection)
			: this()
		{
			this.Connection = connection;
		}

		/// <summary>
		/// Raised on the calling thread; with no subscribers the report is dropped.
		/// </summary>
		protected void OnRowImported(MessageImportRowEventArgs e)
		{
			if (this.RowImported != null)
				this.RowImported(this, e);
		}

		/// <summary>
		/// With no Query, every Import_Messages row is loaded.
		/// </summary>
		public void ReloadData()
		{
			if (this.Query != null)
				this.CurrentData = this.Query(this.UniT).ToList();
			else
				this.CurrentData = this.UniT.Import_Messages.ToList();
		}

		/// <summary>
		/// Prepares message handling life cycle.
		/// </summary>
		public void Setup()
		{
			this.UniT = new UniTDbContext(this.Connection.GetDbConnection("t.."));
			this.MessageHandlers = new Dictionary<int, IMessageHandler>();
			var layout = UniLayout.Load(this.Connection, "TimTransImportMessages", "latDx", -1, -1);
			// Entries whose type can't be resolved or doesn't implement IMessageHandler are
			// skipped without notice. Each handler gets Connection and InstanceParameter before
			// its Setup. A repeated TypeRef makes Add throw.
			foreach (MessageHandlerEntry entry in layout.ToObject<MessageHandlerEntry>())
			{
				Type handlerType = Type.GetType(entry.HandlerAQN);
				if (handlerType == null)
					continue;
				if (!typeof(IMessageHandler).IsAssignableFrom(handlerType))
					continue;
				IMessageHandler handler = Activator.CreateInstance(handlerType) as IMessageHandler;
				handler.Connection = this.Connection;
				handler.InstanceParameter = entry.InstanceParameter;
				handler.Setup();
				this.MessageHandlers.Add(entry.TypeRef, handler);
			}
		}

		/// <summary>
		/// Loop import_message and for each entry invoke appropriate handler.
		/// </summary>
		public void Import()
		{
			// Lock
			bool import = false;
			try
			{
				// Clears a lock whose LastEdit is more than ten minutes old, so an abandoned run
				// doesn't block imports forever. ImportStep2 refreshes LastEdit after each row so
				// that a long run is not treated as abandoned.
				this.Connection.Execute("UPDATE t..Import_Status SET Locked=0,UniUserId=NULL,UserPcName=NULL,LastEdit=getdate() WHERE ID=2 and ISNULL(Locked,0)=1 and DATEDIFF(minute,LastEdit,getdate())>10;");
				// The following update repeats the Locked=0 condition, so if another workstation
				// takes the lock between this read and that update, no row changes and the failure
				// event is raised.
				if (this.Connection.GetSQL<short>("select ISNULL(Locked,0) Locked from t..Import_Status where ID = 2;") == 0)
				{
					// TransImport is not running -> is possible to run process

					if (this.Connection.Execute("UPDATE t..Import_Status SET Locked=1,UniUserId='" + this.Connection.UniUserID.ToString() + "',UserPcName='" + Environment.MachineName.Replace("'", "''") + "',LastEdit=getdate() WHERE ID=2 and ISNULL(Locked,0)=0;") > 0)
					{
						// Success
						import = true;
					}
					else
					{
						this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, new Exception("Import_Status (2) change (lock) failed.")));
						import = false;
					}
				}
				else
				{
					// TransImport is already running -> try to get name of process
					IDictionary<String, Object> result = this.Connection.GetDict("SELECT * FROM t..Import_Status WHERE ID=2;");
					// A null UniUserId is looked up as user 0.
					String userName = this.Connection.GetSQL<string>("select Name from uniadmin..adm_User where ID=" + (result["UniUserId"] as Int32? ?? 0).ToString() + ";");
					this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, new Exception("Importer kjører allerede som bruker «" + userName + "» på arbeidsstasjon «" + (result["UserPcName"] ?? 0) + "».")));
					import = false;
				}
			}
			catch (Exception exception)
			{
				this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, exception));
			}
			// False whenever the lock was not taken, including when locking threw.
			if (import)
			{
				this.ImportStep2();
			}
		}

		private void ImportStep2()
		{
			// One timestamp is shared by every row imported in this run.
			DateTime requestedAt = DateTime.Now;
			this.UniT.SaveChanges();
			foreach (Import_Message item in this.CurrentData)
			{
				// Reloading picks up rows marked as imported since CurrentData was loaded, so they
				// are skipped.
				this.UniT.Entry(item).Reload();
				// Status 1 means imported; null counts as 0, and rows that failed earlier (-1) are
				// tried again.
				if ((item.Status ?? 0) != (int)MessageRowStatus.Imported)
				{
					int typeRef = item.TypeRef ?? 0;
					// Rows without a handler for their TypeRef are left unchanged and not
					// reported.
					if (this.MessageHandlers.ContainsKey(typeRef))
					{
						try
						{
							// If Handle returns false, the row is neither changed nor reported.
							if (this.MessageHandlers[typeRef].Handle(typeRef, item.Data, null))
							{
								item.Status = (int)MessageRowStatus.Imported;
								item.ImportStatusMessage = "OK";
								item.ImportException = null;
								item.DateImported = requestedAt;
								this.UniT.SaveChanges();
								if (this.Connection.Execute("UPDATE t..Import_Status SET LastEdit=getdate() WHERE ID=2;") <= 0)
								{
									this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, new Exception("Import_Status (2) date change failed.")));
								}
								this.OnRowImported(new MessageImportRowEventArgs(item, MessageRowStatus.Imported, null));
							}
						}
						catch (Exception exception)
						{
							// The failure is saved on the row and the loop goes on to the next
							// message.
							item.Status = (int)MessageRowStatus.Failed;
							item.ImportStatusMessage = exception.Message;
							item.ImportException = exception;
							this.UniT.SaveChanges();
							if (this.Connection.Execute("UPDATE t..Import_Status SET LastEdit=getdate() WHERE ID=2;") <= 0)
							{
								this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, new Exception("Import_Status (2) date change failed.")));
							}
							this.OnRowImported(new MessageImportRowEventArgs(item, MessageRowStatus.Failed, exception));
						}
					}
				}
			}
			// Runs only after the loop; if an exception escapes the loop, the lock stays set until
			// the ten-minute release in Import.
			if (this.Connection.Execute("UPDATE t..Import_Status SET Locked=0,LastEdit=getdate(),UniUserId=NULL,UserPcName=NULL WHERE ID=2;") <= 0)
			{
				this.OnRowImported(new MessageImportRowEventArgs(null, MessageRowStatus.None, new Exception("Import_Status (2) change (unlock) failed.")));
			}
		}

	}

	/// <summary>
	/// One layout row mapped by ToObject: TypeRef is the dictionary key, and HandlerAQN is the type
	/// name passed to Type.GetType.
	/// </summary>
	class MessageHandlerEntry
	{
		public int TypeRef { get; set; }
		public string HandlerAQN { get; set; }
		public string InstanceParameter { get; set; }
	}

	// INSTANCE_PARAMETER
	public class ParameterNotFoundMessageHandlerException : MessageHandlerException
	{
		/// <summary>
		/// The missing parameter's name is included in the message.
		/// </summary>
		public ParameterNotFoundMessageHandlerException(string parameterName) : base(String.Format("Missing required parameter '{0}'.", parameterName))
		{
		}
	}
}

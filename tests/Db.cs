using System;
using System.Collections;
using System.Data;
using MySqlConnector;
using Sage.AOF;
using Sage.Business.CRE;
using Sage.Data.CRE;

// The agents share the process-wide Application message board and the current connection.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.Business.CRE.Tests
{
	/// <summary>
	/// The database of db/start.sh, set as the host's current connection.
	/// </summary>
	public static class Db
	{
		public static readonly string ConnectionString = Environment.GetEnvironmentVariable("CRE_CONNECTION")
			?? "Server=127.0.0.1;Port=3306;User ID=root;Database=cre;SslMode=None";

		static Db()
		{
			CurrentConnectionInfo.SetAccountingInfo(new AccountingConnectionInfo(ConnectionString));
		}

		public static object Run(string sql)
		{
			using (MySqlConnection connection = new MySqlConnection(ConnectionString))
			{
				connection.Open();
				return new MySqlCommand(sql, connection).ExecuteScalar();
			}
		}

		/// <summary>
		/// Builds the DataTable of that database table into a new working set, as a host does.
		/// </summary>
		public static DataTable Build(WorkingSet workingSet, string sourceTable, params string[] columns)
		{
			MetaDataTableBuilderAgent builder = new MetaDataTableBuilderAgent();
			builder.SourceTableName = sourceTable;
			builder.DataTableName = sourceTable;
			builder.Columns.AddRange(columns);
			builder.Activate(workingSet);
			return (DataTable)workingSet.GetValue(sourceTable);
		}

		/// <summary>
		/// Answers IsPerformingUndo with true while the returned subscription is not disposed.
		/// </summary>
		public static IDisposable Undoing()
		{
			return new Subscription(WorkingSetScope.Application, "IsPerformingUndo", delegate { Hashtable h = new Hashtable(); h["IsPerformingUndo"] = true; return h; });
		}
	}

	public class Subscription : IDisposable
	{
		private readonly MessageBoard _board;
		private readonly string _type;
		private readonly MessageResponder _responder;

		public Subscription(WorkingSetScope scope, string messageType, MessageResponder responder, WorkingSet workingSet = null)
		{
			_board = (workingSet ?? new WorkingSet()).MessageBoard(scope);
			_type = new Sage.Messaging.MessageTypeDescriptor(messageType).Xml;
			_responder = responder;
			_board.Subscribe(_type, responder);
		}

		public void Dispose()
		{
			_board.Unsubscribe(_type, _responder);
		}
	}
}

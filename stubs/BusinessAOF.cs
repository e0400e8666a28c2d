// Stand-in for the host's business layer, Sage.Business.AOF: entity rules agents and the entity
// service that runs raw SQL and the commands of registered services.
using System;
using System.Collections;
using System.Data;
using Sage.AOF;
using Sage.Data.AOF;
using Sage.Data.CRE;

namespace Sage.Business.AOF
{
	public interface IEntityRulesAgent
	{
		void Activate(WorkingSet workingSet, DataTable table);
	}

	public class EntityService
	{
		private readonly IConnectionInfo _connectionInfo;

		public EntityService(IConnectionInfo connectionInfo)
		{
			_connectionInfo = connectionInfo;
		}

		/// <summary>
		/// The current accounting connection, else the system one.
		/// </summary>
		public static IConnectionInfo GetDefaultConnection(WorkingSet workingSet)
		{
			return CurrentConnectionInfo.Current();
		}

		public Hashtable ExecuteAndReturn(string serviceCommand, string[] returns)
		{
			return ExecuteAndReturn(serviceCommand, new Hashtable(), returns);
		}

		/// <summary>
		/// "Service:Command": SQL runs with the inputs as parameters, return NewDataTable being the
		/// whole result and another name that column of the first row; an agent command runs the
		/// agent on a new working set holding the inputs and reads the returns from it.
		/// </summary>
		public Hashtable ExecuteAndReturn(string serviceCommand, Hashtable inputs, string[] returns)
		{
			int colon = serviceCommand.IndexOf(':');
			string service = serviceCommand.Substring(0, colon);
			string command = serviceCommand.Substring(colon + 1);
			Hashtable result = new Hashtable();
			ServiceCommand registered = service == DataAccessor.RawCommandsGroup ? null : ServiceRegistry.Find(service, command);
			if (registered != null && registered.AgentType != null)
			{
				WorkingSet workingSet = new WorkingSet();
				foreach (DictionaryEntry input in inputs)
					workingSet.SetValue((string)input.Key, input.Value);
				using (Agent agent = (Agent)Activator.CreateInstance(registered.AgentType))
					agent.Activate(workingSet);
				foreach (string name in returns)
					result[name] = workingSet.GetValue(name);
				return result;
			}
			DataTable table = Sql.Fill(_connectionInfo, registered == null ? command : registered.Sql, inputs);
			foreach (string name in returns)
				result[name] = name == "NewDataTable" ? table : (table.Rows.Count > 0 ? table.Rows[0][name] : null);
			return result;
		}
	}
}

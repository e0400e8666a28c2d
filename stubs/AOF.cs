// Stand-in for the host program's agent framework, Sage.AOF: agents, the working set they are
// activated on, its message boards, and the factory that registers a service from a resource.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Sage.AOF
{
	public enum WorkingSetScope { Application, DataPipe }

	public abstract class Agent : IDisposable
	{
		protected WorkingSet workingSet;
		private string _instanceName = "";

		public string InstanceName
		{
			get { return _instanceName; }
			set { _instanceName = value; }
		}

		public void Activate(WorkingSet workingSet)
		{
			this.workingSet = workingSet;
			OnActivate();
		}

		protected abstract void OnActivate();

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	/// <summary>
	/// Answers a message with named return params, or null for none.
	/// </summary>
	public delegate IDictionary MessageResponder(object data);

	public class MessageBoard
	{
		private readonly Dictionary<string, List<MessageResponder>> _responders = new Dictionary<string, List<MessageResponder>>();

		public void Subscribe(string messageTypeXml, MessageResponder responder)
		{
			if (!_responders.ContainsKey(messageTypeXml))
				_responders[messageTypeXml] = new List<MessageResponder>();
			_responders[messageTypeXml].Add(responder);
		}

		public void Unsubscribe(string messageTypeXml, MessageResponder responder)
		{
			if (_responders.ContainsKey(messageTypeXml))
				_responders[messageTypeXml].Remove(responder);
		}

		/// <summary>
		/// Calls each responder of that message type and returns their answers as XML.
		/// </summary>
		public string SendMessage(string messageTypeXml, object data)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Responses"));
			List<MessageResponder> responders;
			if (_responders.TryGetValue(messageTypeXml, out responders))
			{
				foreach (MessageResponder responder in responders.ToArray())
				{
					IDictionary answer = responder(data);
					XmlElement success = doc.CreateElement("Success");
					doc.DocumentElement.AppendChild(success);
					if (answer == null)
						continue;
					foreach (DictionaryEntry entry in answer)
					{
						XmlElement param = doc.CreateElement("ReturnParam");
						param.SetAttribute("Name", entry.Key.ToString());
						param.InnerText = entry.Value is bool ? XmlConvert.ToString((bool)entry.Value) : Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture);
						success.AppendChild(param);
					}
				}
			}
			return doc.OuterXml;
		}
	}

	public class WorkingSet
	{
		private static readonly MessageBoard _applicationBoard = new MessageBoard();
		private readonly MessageBoard _dataPipeBoard = new MessageBoard();
		private readonly Hashtable _values = new Hashtable();

		public bool Contains(string name)
		{
			return _values.ContainsKey(name);
		}

		public object GetValue(string name)
		{
			return _values[name];
		}

		public void SetValue(string name, object value)
		{
			_values[name] = value;
		}

		/// <summary>
		/// Throws when the name is already there.
		/// </summary>
		public void AddValue(string name, object value)
		{
			_values.Add(name, value);
		}

		public void RemoveValue(string name)
		{
			_values.Remove(name);
		}

		public MessageBoard MessageBoard(WorkingSetScope scope)
		{
			return scope == WorkingSetScope.Application ? _applicationBoard : _dataPipeBoard;
		}
	}

	/// <summary>
	/// Registers the commands of an embedded resource as the service named by the resource name's
	/// last part. The resource reads:
	/// &lt;Service&gt;&lt;Command Name=".." Agent="type name"/&gt;&lt;Command Name=".."&gt;SQL&lt;/Command&gt;&lt;/Service&gt;
	/// </summary>
	public class ResourceAgentFactory
	{
		public ResourceAgentFactory(string resourceName, Assembly assembly)
		{
			XmlDocument doc = new XmlDocument();
			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
					throw new ArgumentException("No embedded resource " + resourceName, "resourceName");
				doc.Load(stream);
			}
			Dictionary<string, ServiceCommand> commands = new Dictionary<string, ServiceCommand>();
			foreach (XmlElement element in doc.DocumentElement.SelectNodes("Command"))
			{
				ServiceCommand command = new ServiceCommand();
				if (element.HasAttribute("Agent"))
					command.AgentType = assembly.GetType(element.GetAttribute("Agent"), true);
				else
					command.Sql = element.InnerText.Trim();
				commands[element.GetAttribute("Name")] = command;
			}
			ServiceRegistry.Register(resourceName.Substring(resourceName.LastIndexOf('.') + 1), commands);
		}
	}

	/// <summary>
	/// A command of a registered service: SQL, or an agent to activate.
	/// </summary>
	internal class ServiceCommand
	{
		public string Sql;
		public Type AgentType;
	}

	internal static class ServiceRegistry
	{
		private static readonly Dictionary<string, Dictionary<string, ServiceCommand>> _services = new Dictionary<string, Dictionary<string, ServiceCommand>>();

		public static void Register(string serviceName, Dictionary<string, ServiceCommand> commands)
		{
			lock (_services)
				_services[serviceName] = commands;
		}

		/// <summary>
		/// Throws, naming it, when the service or the command is not registered.
		/// </summary>
		public static ServiceCommand Find(string serviceName, string commandName)
		{
			Dictionary<string, ServiceCommand> commands;
			lock (_services)
			{
				if (!_services.TryGetValue(serviceName, out commands))
					throw new ArgumentException("Unknown service " + serviceName);
			}
			ServiceCommand command;
			if (!commands.TryGetValue(commandName, out command))
				throw new ArgumentException(string.Format("Unknown command {0} of service {1}", commandName, serviceName));
			return command;
		}
	}
}

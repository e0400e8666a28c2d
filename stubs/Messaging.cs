// Stand-in for the host's outside library Sage.Messaging: message types and the answers of a
// message board, read from the XML that Sage.AOF.MessageBoard.SendMessage returns.
using System.Collections.Generic;
using System.Xml;

namespace Sage.Messaging
{
	public class MessageTypeDescriptor
	{
		private readonly string _name;

		public MessageTypeDescriptor(string name)
		{
			_name = name;
		}

		public string Xml
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				XmlElement element = doc.CreateElement("MessageType");
				element.SetAttribute("Name", _name);
				return element.OuterXml;
			}
		}
	}

	public interface IReturnParam
	{
		string Name { get; }
		string Value { get; }
	}

	public interface ISuccessResponse
	{
		ReturnParams ReturnParams { get; }
	}

	public class ReturnParam : IReturnParam
	{
		private readonly string _name, _value;

		public ReturnParam(string name, string value)
		{
			_name = name;
			_value = value;
		}

		public string Name { get { return _name; } }
		public string Value { get { return _value; } }
	}

	public class ReturnParams : List<IReturnParam>
	{
		public IReturnParam Find(string name)
		{
			return Find(p => p.Name == name);
		}
	}

	public class SuccessResponse : ISuccessResponse
	{
		private readonly ReturnParams _returnParams = new ReturnParams();

		public ReturnParams ReturnParams { get { return _returnParams; } }
	}

	/// <summary>
	/// Reads &lt;Responses&gt;&lt;Success&gt;&lt;ReturnParam Name=".."&gt;value&lt;/ReturnParam&gt;..
	/// </summary>
	public class MessageResponseCollection
	{
		private readonly List<SuccessResponse> _successes = new List<SuccessResponse>();

		public MessageResponseCollection(string responseXml)
		{
			if (string.IsNullOrEmpty(responseXml))
				return;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(responseXml);
			foreach (XmlElement success in doc.DocumentElement.SelectNodes("Success"))
			{
				SuccessResponse response = new SuccessResponse();
				foreach (XmlElement param in success.SelectNodes("ReturnParam"))
					response.ReturnParams.Add(new ReturnParam(param.GetAttribute("Name"), param.InnerText));
				_successes.Add(response);
			}
		}

		public int SuccessCount { get { return _successes.Count; } }

		public IList<SuccessResponse> Successes { get { return _successes; } }
	}
}

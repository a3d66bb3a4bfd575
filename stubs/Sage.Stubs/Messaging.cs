// Stand-in for the Sage framework's messaging library (Sage.Messaging): message boards with their
// target cache, the dispatcher that reaches a target's (private) handler methods by name, message
// type descriptors and their reader, and the response XML.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;

namespace Sage.Messaging
{
	public interface IMessageTargetWithReturn
	{
		string ReceiveMessage(string xmlTypeDescriptor, object argument);
	}

	public interface IPostMessageReturn
	{
		string MessageResponse { set; }
	}

	/// <summary>The running targets of a board, by message id.</summary>
	public class MessageTargetCache
	{
		private readonly List<KeyValuePair<string, IMessageTargetWithReturn>> _targets = new List<KeyValuePair<string, IMessageTargetWithReturn>>();

		public void AddRunningTarget(string messageId, IMessageTargetWithReturn target)
		{
			lock (_targets) _targets.Add(new KeyValuePair<string, IMessageTargetWithReturn>(messageId, target));
		}

		public void RemoveRunningTarget(string messageId, IMessageTargetWithReturn target)
		{
			lock (_targets) _targets.Remove(new KeyValuePair<string, IMessageTargetWithReturn>(messageId, target));
		}

		internal List<IMessageTargetWithReturn> TargetsFor(string messageId)
		{
			lock (_targets) return _targets.FindAll(t => t.Key == messageId).ConvertAll(t => t.Value);
		}
	}

	public interface IMessageBoard
	{
		string SendMessage(string xmlTypeDescriptor, object attachment);
		void PostMessage(string xmlTypeDescriptor, object attachment, IPostMessageReturn messageReturn);
		MessageTargetCache TargetCache { get; }
	}

	/// <summary>
	/// Delivers a message to every target registered for its id and gathers their responses;
	/// a target's exception becomes an error response. Posted messages are delivered later on the
	/// invoker's thread (the shell's window), else at once.
	/// </summary>
	public class MessageBoard : IMessageBoard
	{
		private readonly MessageTargetCache _targetCache = new MessageTargetCache();
		private readonly ISynchronizeInvoke _invoker;

		public MessageBoard() : this(null)
		{
		}

		public MessageBoard(ISynchronizeInvoke invoker)
		{
			_invoker = invoker;
		}

		public MessageTargetCache TargetCache
		{
			get { return _targetCache; }
		}

		public string SendMessage(string xmlTypeDescriptor, object attachment)
		{
			string messageId = new MessageTypeDescriptorReader(xmlTypeDescriptor).MessageId;
			XmlDocument doc = new XmlDocument();
			XmlNode responses = doc.AppendChild(doc.CreateElement("Responses"));
			foreach (IMessageTargetWithReturn target in _targetCache.TargetsFor(messageId))
			{
				string response;
				try
				{
					response = target.ReceiveMessage(xmlTypeDescriptor, attachment);
				}
				catch (Exception e)
				{
					while (e is TargetInvocationException && e.InnerException != null)
						e = e.InnerException;
					response = new ErrorResponse(e.Message).Xml;
				}
				if (!string.IsNullOrEmpty(response))
				{
					XmlDocumentFragment fragment = doc.CreateDocumentFragment();
					fragment.InnerXml = response;
					responses.AppendChild(fragment);
				}
			}
			return doc.OuterXml;
		}

		public void PostMessage(string xmlTypeDescriptor, object attachment, IPostMessageReturn messageReturn)
		{
			Action deliver = delegate
			{
				string response = SendMessage(xmlTypeDescriptor, attachment);
				if (messageReturn != null)
					messageReturn.MessageResponse = response;
			};
			if (_invoker != null)
				_invoker.BeginInvoke(deliver, null);
			else
				deliver();
		}
	}

	public interface IMessageTargetDispatcher
	{
		void RegisterMessageTargetDelegate(string messageId, object target, string methodName);
		void UnRegisterAll();
	}

	public interface IMessageTargetDispatcherProvider
	{
		IMessageTargetDispatcher MessageTargetDispatcher { get; }
	}

	/// <summary>Registers a target's handler methods (string message, object attachment) on a board by name.</summary>
	public class MessageTargetDispatcher : IMessageTargetDispatcher
	{
		private readonly IMessageBoard _board;
		private readonly List<KeyValuePair<string, IMessageTargetWithReturn>> _registered = new List<KeyValuePair<string, IMessageTargetWithReturn>>();

		public MessageTargetDispatcher(IMessageBoard board)
		{
			_board = board;
		}

		public void RegisterMessageTargetDelegate(string messageId, object target, string methodName)
		{
			MethodInfo method = target.GetType().GetMethod(methodName,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
				new Type[] { typeof(string), typeof(object) }, null);
			if (method == null)
				throw new ArgumentException(string.Format("{0} has no handler method {1}.", target.GetType().Name, methodName));
			IMessageTargetWithReturn handler = new DelegateTarget(target, method);
			_board.TargetCache.AddRunningTarget(messageId, handler);
			_registered.Add(new KeyValuePair<string, IMessageTargetWithReturn>(messageId, handler));
		}

		public void UnRegisterAll()
		{
			foreach (KeyValuePair<string, IMessageTargetWithReturn> registration in _registered)
				_board.TargetCache.RemoveRunningTarget(registration.Key, registration.Value);
			_registered.Clear();
		}

		private class DelegateTarget : IMessageTargetWithReturn
		{
			private readonly object _target;
			private readonly MethodInfo _method;

			public DelegateTarget(object target, MethodInfo method)
			{
				_target = target;
				_method = method;
			}

			public string ReceiveMessage(string xmlTypeDescriptor, object argument)
			{
				_method.Invoke(_target, new object[] { xmlTypeDescriptor, argument });
				return new SuccessResponse().Xml;
			}
		}
	}

	public interface IMessageTypeDescriptor
	{
		string Xml { get; }
		string ExtendedXml { get; set; }
	}

	/// <summary>A message: &lt;MessageTypeDescriptor MessageId="..."&gt;extended xml&lt;/MessageTypeDescriptor&gt;.</summary>
	public class MessageTypeDescriptor : IMessageTypeDescriptor
	{
		private readonly string _messageId;

		public MessageTypeDescriptor(string messageId)
		{
			_messageId = messageId;
		}

		public string ExtendedXml { get; set; }

		public string Xml
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				XmlElement descriptor = doc.CreateElement("MessageTypeDescriptor");
				descriptor.SetAttribute("MessageId", _messageId);
				descriptor.InnerXml = ExtendedXml ?? string.Empty;
				doc.AppendChild(descriptor);
				return doc.OuterXml;
			}
		}
	}

	public interface IMessageTypeDescriptorIterator
	{
		bool MoveNext();
		string GetAttribute(string name);
	}

	public interface IMessageTypeDescriptorReader
	{
		string MessageId { get; }
		IMessageTypeDescriptorIterator Select(string xpath);
	}

	public class MessageTypeDescriptorReader : IMessageTypeDescriptorReader
	{
		private readonly XPathNavigator _navigator;

		public MessageTypeDescriptorReader(string xmlTypeDescriptor)
		{
			_navigator = new XPathDocument(new StringReader(xmlTypeDescriptor)).CreateNavigator();
		}

		public string MessageId
		{
			get { return _navigator.SelectSingleNode("/MessageTypeDescriptor/@MessageId").Value; }
		}

		public IMessageTypeDescriptorIterator Select(string xpath)
		{
			return new Iterator(_navigator.Select(xpath));
		}

		private class Iterator : IMessageTypeDescriptorIterator
		{
			private readonly XPathNodeIterator _nodes;

			public Iterator(XPathNodeIterator nodes)
			{
				_nodes = nodes;
			}

			public bool MoveNext()
			{
				return _nodes.MoveNext();
			}

			public string GetAttribute(string name)
			{
				return _nodes.Current.GetAttribute(name, string.Empty);
			}
		}
	}

	public static class MTDXmlProps
	{
		public static string MakeMessage(string messageId, Sage.Xml.XmlAsNamedProperties properties)
		{
			IMessageTypeDescriptor descriptor = new MessageTypeDescriptor(messageId);
			descriptor.ExtendedXml = properties.Xml;
			return descriptor.Xml;
		}
	}

	public class ReturnParam
	{
		public ReturnParam(string name, string value, string type)
		{
			Name = name;
			Value = value;
			Type = type;
		}

		public string Name { get; private set; }
		public string Value { get; private set; }
		public string Type { get; private set; }
	}

	public class SuccessResponse
	{
		private readonly List<ReturnParam> _returnParams = new List<ReturnParam>();

		public List<ReturnParam> ReturnParams
		{
			get { return _returnParams; }
		}

		public string Xml
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				XmlElement response = doc.CreateElement("Response");
				response.SetAttribute("Type", "Success");
				foreach (ReturnParam param in _returnParams)
				{
					XmlElement element = doc.CreateElement("ReturnParam");
					element.SetAttribute("Name", param.Name);
					element.SetAttribute("Value", param.Value);
					element.SetAttribute("Type", param.Type);
					response.AppendChild(element);
				}
				doc.AppendChild(response);
				return doc.OuterXml;
			}
		}
	}

	public class ErrorResponse
	{
		public ErrorResponse(string message)
		{
			Message = message;
		}

		public string Message { get; private set; }

		public string Xml
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				XmlElement response = doc.CreateElement("Response");
				response.SetAttribute("Type", "Error");
				response.SetAttribute("Message", Message);
				doc.AppendChild(response);
				return doc.OuterXml;
			}
		}
	}

	/// <summary>The responses that a board gathered for one message.</summary>
	public class MessageResponseCollection
	{
		private readonly XmlDocument _doc = new XmlDocument();
		private readonly List<ErrorResponse> _errors = new List<ErrorResponse>();

		public MessageResponseCollection(string xml)
		{
			_doc.LoadXml(xml);
			foreach (XmlElement error in _doc.SelectNodes("//Response[@Type='Error']"))
				_errors.Add(new ErrorResponse(error.GetAttribute("Message")));
		}

		public int ErrorCount
		{
			get { return _errors.Count; }
		}

		public List<ErrorResponse> Errors
		{
			get { return _errors; }
		}

		/// <summary>The first value returned under a name, or null.</summary>
		public string ReturnValue(string name)
		{
			XmlElement param = (XmlElement)_doc.SelectSingleNode("//Response/ReturnParam[@Name='" + name + "']");
			return param == null ? null : param.GetAttribute("Value");
		}

		public void ThrowExceptionIfErrorExists()
		{
			if (_errors.Count > 0)
				throw new Exception(_errors[0].Message);
		}
	}

	public class ReferenceReturnContainer
	{
		public object ReferenceValue { get; set; }
	}
}

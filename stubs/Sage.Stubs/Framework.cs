// Stand-in for the Sage framework's small helpers: argument validation, the event log and traces
// (Sage.Diagnostics), XML named properties and escaping (Sage.Xml), and component registration
// with the supplementary assembly resolve directories (Sage.ComponentServices).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Sage.Diagnostics
{
	public enum MessageType { Information, Warning, Error }

	public static class ArgumentValidator
	{
		public static void ValidateNonNullReference(object argument, string name, string owner)
		{
			if (argument == null)
				throw new ArgumentNullException(name, string.Format("{0}: {1} may not be null.", owner, name));
		}

		public static void ValidateNonEmptyString(string argument, string name, string owner)
		{
			ValidateNonNullReference(argument, name, owner);
			if (argument.Length == 0)
				throw new ArgumentException(string.Format("{0}: {1} may not be empty.", owner, name), name);
		}
	}

	/// <summary>The event log: each entry goes to the trace listeners (the shell shows them on its output).</summary>
	public static class EventLogger
	{
		public static void WriteMessage(string source, string message, MessageType type)
		{
			Trace.WriteLine(string.Format("{0} [{1}] {2}", type, source, message));
		}
	}

	public static class InfoTrace
	{
		public static void WriteLine(object owner, string message)
		{
			Trace.WriteLine(string.Format("Info [{0}] {1}", owner.GetType().Name, message));
		}
	}

	public static class ErrorTrace
	{
		public static void WriteLine(object owner, string message)
		{
			Trace.WriteLine(string.Format("Error [{0}] {1}", owner.GetType().Name, message));
		}
	}
}

namespace Sage.Xml
{
	/// <summary>Named string properties carried as &lt;Properties&gt;&lt;Property Name Value/&gt;&lt;/Properties&gt;.</summary>
	public class XmlAsNamedProperties
	{
		private readonly XmlDocument _doc = new XmlDocument();

		public XmlAsNamedProperties()
		{
			_doc.AppendChild(_doc.CreateElement("Properties"));
		}

		public void SetPropertyValue(string name, string value)
		{
			XmlElement property = (XmlElement)_doc.DocumentElement.SelectSingleNode("Property[@Name='" + name + "']");
			if (property == null)
			{
				property = _doc.CreateElement("Property");
				property.SetAttribute("Name", name);
				_doc.DocumentElement.AppendChild(property);
			}
			property.SetAttribute("Value", value ?? string.Empty);
		}

		public string Xml
		{
			get { return _doc.OuterXml; }
		}
	}

	public static class XmlStringEscape
	{
		private static readonly string[,] Entities = { { "&", "&amp;" }, { "<", "&lt;" }, { ">", "&gt;" }, { "\"", "&quot;" }, { "'", "&apos;" } };

		public static string Escape(string text)
		{
			if (text == null) return null;
			for (int i = 0; i < Entities.GetLength(0); i++)
				text = text.Replace(Entities[i, 0], Entities[i, 1]);
			return text;
		}

		public static string UnEscape(string text)
		{
			if (text == null) return null;
			for (int i = Entities.GetLength(0) - 1; i >= 0; i--)
				text = text.Replace(Entities[i, 1], Entities[i, 0]);
			return text;
		}
	}
}

namespace Sage.ComponentServices
{
	/// <summary>Marks a class as a component of a category (the shell loads the "TMBSAppDriver" one as its driver).</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ComponentCategoryAttribute : Attribute
	{
		public ComponentCategoryAttribute(string category)
		{
			Category = category;
		}

		public string Category { get; private set; }
	}

	/// <summary>Resolves assemblies that the application folder lacks from the supplementary directories.</summary>
	public static class LibraryManager
	{
		private static readonly List<string> Directories = new List<string>();

		public static void AddSupplementaryResolveDirectory(string directory)
		{
			lock (Directories)
			{
				if (Directories.Count == 0)
					AppDomain.CurrentDomain.AssemblyResolve += Resolve;
				if (!Directories.Contains(directory))
					Directories.Add(directory);
			}
		}

		private static Assembly Resolve(object sender, ResolveEventArgs args)
		{
			string fileName = new AssemblyName(args.Name).Name + ".dll";
			lock (Directories)
			{
				foreach (string directory in Directories)
				{
					string path = Path.Combine(directory, fileName);
					if (File.Exists(path))
						return Assembly.LoadFrom(path);
				}
			}
			return null;
		}
	}
}

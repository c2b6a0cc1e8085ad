// Stand-in for Spring.Core (Spring.NET), which no package registry serves: the part of its
// object container that the PreProcessor calls. It reads Spring XML object files
// (namespace http://www.springframework.net) and builds their singleton objects by reflection:
// object id/type/parent/abstract/init-method/factory-method, property value/ref, nested
// object, list, dictionary, value and constructor-arg (for a factory method).
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;
using Spring.Objects.Factory;

namespace Spring.Context
{
	public interface IApplicationContext
	{
		object GetObject(string name);
	}
}

namespace Spring.Objects.Factory
{
	public class NoSuchObjectDefinitionException : Exception
	{
		public NoSuchObjectDefinitionException(string name)
			: base("No object named '" + name + "' is defined")
		{
		}
	}
}

namespace Spring.Context.Support
{
	public class XmlApplicationContext : IApplicationContext
	{
		private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		private readonly Hashtable definitions = new Hashtable();
		private readonly Hashtable singletons = new Hashtable();

		public XmlApplicationContext(params string[] configurationLocations)
		{
			ArrayList order = new ArrayList();
			foreach (string location in configurationLocations)
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(location.StartsWith("file://") ? location.Substring(7) : location);
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					XmlElement def = node as XmlElement;
					if (def != null && def.LocalName == "object" && def.HasAttribute("id"))
					{
						definitions[def.GetAttribute("id")] = def;
						order.Add(def);
					}
				}
			}
			foreach (XmlElement def in order)
			{
				// Every non-abstract definition is built once at construction and then shared,
				// because the singleton and lazy-init attributes are never read. In Spring.NET,
				// singleton="false" gives a new object on each GetObject, and lazy-init defers
				// creation until first use.
				if (def.GetAttribute("abstract") != "true" && definitions[def.GetAttribute("id")] == def)
				{
					GetObject(def.GetAttribute("id"));
				}
			}
		}

		public object GetObject(string name)
		{
			if (singletons.Contains(name))
			{
				return singletons[name];
			}
			XmlElement def = (XmlElement)definitions[name];
			if (def == null)
			{
				throw new NoSuchObjectDefinitionException(name);
			}
			return CreateObject(def, name);
		}

		private object CreateObject(XmlElement def, string name)
		{
			ArrayList chain = new ArrayList();
			for (XmlElement d = def; d != null; d = d.HasAttribute("parent") ? Definition(d.GetAttribute("parent")) : null)
			{
				chain.Insert(0, d);
			}
			string typeName = null, factoryMethod = null, initMethod = null;
			foreach (XmlElement d in chain)
			{
				typeName = d.HasAttribute("type") ? d.GetAttribute("type") : typeName;
				factoryMethod = d.HasAttribute("factory-method") ? d.GetAttribute("factory-method") : factoryMethod;
				initMethod = d.HasAttribute("init-method") ? d.GetAttribute("init-method") : initMethod;
			}
			Type type = Type.GetType(typeName, true);
			object obj = factoryMethod != null
				? CallFactoryMethod(type, factoryMethod, def)
				: Activator.CreateInstance(type, true);
			if (name != null)
			{
				singletons[name] = obj;
			}
			foreach (XmlElement d in chain)
			{
				foreach (XmlElement prop in Children(d, "property"))
				{
					PropertyInfo pi = type.GetProperty(prop.GetAttribute("name"), Members);
					if (pi == null)
					{
						throw new InvalidOperationException("Type " + type + " has no property " + prop.GetAttribute("name"));
					}
					pi.SetValue(obj, Convert(ValueOf(prop), pi.PropertyType), null);
				}
			}
			if (initMethod != null)
			{
				type.GetMethod(initMethod, Members, null, Type.EmptyTypes, null).Invoke(obj, null);
			}
			return obj;
		}

		private XmlElement Definition(string name)
		{
			XmlElement def = (XmlElement)definitions[name];
			if (def == null)
			{
				throw new NoSuchObjectDefinitionException(name);
			}
			return def;
		}

		private object CallFactoryMethod(Type type, string methodName, XmlElement def)
		{
			ArrayList args = new ArrayList();
			// Constructor-arg elements are read only for a factory method, and only a static
			// method whose parameters are all strings matches. Spring.NET also passes
			// constructor-args to constructors and converts them to the parameter types.
			foreach (XmlElement arg in Children(def, "constructor-arg"))
			{
				args.Add(ValueOf(arg));
			}
			foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
			{
				ParameterInfo[] ps = mi.GetParameters();
				if (mi.Name == methodName && ps.Length == args.Count
					&& Array.TrueForAll(ps, p => p.ParameterType == typeof(string)))
				{
					return mi.Invoke(null, args.ToArray());
				}
			}
			throw new MissingMethodException(type.FullName, methodName);
		}

		// The value of a property, constructor-arg or dictionary entry: its value or ref attribute, or its child element.
		private object ValueOf(XmlElement e)
		{
			if (e.HasAttribute("value"))
			{
				return e.GetAttribute("value");
			}
			if (e.HasAttribute("ref"))
			{
				return GetObject(e.GetAttribute("ref"));
			}
			foreach (XmlNode child in e.ChildNodes)
			{
				if (child is XmlElement)
				{
					return Element((XmlElement)child);
				}
			}
			return e.InnerText;
		}

		private object Element(XmlElement e)
		{
			switch (e.LocalName)
			{
				case "object":
					return e.HasAttribute("id") ? GetObject(e.GetAttribute("id")) : CreateObject(e, null);
				case "ref":
					return GetObject(e.HasAttribute("object") ? e.GetAttribute("object") : e.GetAttribute("local"));
				case "value":
					return e.InnerText;
				case "null":
					return null;
				case "list":
					ArrayList list = new ArrayList();
					foreach (XmlNode item in e.ChildNodes)
					{
						if (item is XmlElement)
						{
							list.Add(Element((XmlElement)item));
						}
					}
					return list;
				case "dictionary":
					Hashtable dict = new Hashtable();
					foreach (XmlElement entry in Children(e, "entry"))
					{
						dict[entry.GetAttribute("key")] = entry.HasAttribute("value-ref")
							? GetObject(entry.GetAttribute("value-ref")) : ValueOf(entry);
					}
					return dict;
			}
			throw new InvalidOperationException("Unknown element <" + e.LocalName + ">");
		}

		private static ArrayList Children(XmlElement e, string localName)
		{
			ArrayList found = new ArrayList();
			foreach (XmlNode child in e.ChildNodes)
			{
				if (child is XmlElement && child.LocalName == localName)
				{
					found.Add(child);
				}
			}
			return found;
		}

		private static object Convert(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
			{
				return value;
			}
			if (type.IsArray && value is ArrayList)
			{
				return ((ArrayList)value).ToArray(type.GetElementType());
			}
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString((string)value);
		}
	}

	/// <summary>
	/// The application's one context, built from the resources that the spring/context section
	/// of the application's .config names (resource uri="file://..." relative to the base directory).
	/// </summary>
	public static class ContextRegistry
	{
		private static IApplicationContext context;
		private static readonly object contextLock = new object();

		public static IApplicationContext GetContext()
		{
			lock (contextLock)
			{
				if (context == null)
				{
					string[] resources = (string[])System.Configuration.ConfigurationManager.GetSection("spring/context");
					if (resources == null)
					{
						throw new InvalidOperationException("No spring/context section in the application's configuration");
					}
					context = new XmlApplicationContext(resources);
				}
				return context;
			}
		}
	}

	/// <summary>
	/// Reads the spring/context section: the uri of each resource element.
	/// </summary>
	public class ContextHandler : System.Configuration.IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			ArrayList uris = new ArrayList();
			foreach (XmlNode node in section.SelectNodes("resource"))
			{
				string uri = ((XmlElement)node).GetAttribute("uri");
				uri = uri.StartsWith("file://") ? uri.Substring(7) : uri;
				uris.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, uri));
			}
			return uris.ToArray(typeof(string));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PrileVel
{
	/// <summary>
	/// An XML file whose root element is named after the store.
	/// </summary>
	public class Store
	{
		private readonly XDocument Document;

		public Store(string rootName)
		{
			Document = new XDocument(new XElement(rootName));
		}

		private Store(XDocument document)
		{
			Document = document;
		}

		/// <summary>
		/// Throws when the file is missing or can't be read.
		/// </summary>
		public static Store Load(string fileName)
		{
			return new Store(XDocument.Load(fileName));
		}

		public void Save(string fileName)
		{
			Document.Save(fileName);
		}

		public Node Root
		{
			get
			{
				return new Node(Document.Root);
			}
		}

		/// <summary>
		/// An element of the store. A missing or unparsable attribute calls no handler.
		/// </summary>
		public struct Node
		{
			public delegate void TryGetStringAttributeHandler(string value);
			public delegate void TryGetBoolAttributeHandler(bool value);
			public delegate void TryGetAttributeHandler(object value);

			private readonly XElement Element;

			internal Node(XElement element)
			{
				Element = element;
			}

			public string Name
			{
				get
				{
					return Element.Name.LocalName;
				}
			}

			public IEnumerable<Node> Nodes
			{
				get
				{
					return Element.Elements().Select(e => new Node(e));
				}
			}

			public Node MakeNode(string name)
			{
				var element = new XElement(name);
				Element.Add(element);
				return new Node(element);
			}

			public bool TryGetAttribute(string name, TryGetStringAttributeHandler handler)
			{
				string text = Element.Attribute(name)?.Value;
				if (text == null)
					return false;
				handler(text);
				return true;
			}

			public bool TryGetAttribute(string name, TryGetBoolAttributeHandler handler)
			{
				return TryGetAttribute(name, typeof(bool), x => handler((bool)x));
			}

			/// <summary>
			/// Reads an enum by member name and other types with the invariant culture; a nullable
			/// type reads as its underlying type.
			/// </summary>
			public bool TryGetAttribute(string name, Type type, TryGetAttributeHandler handler)
			{
				string text = Element.Attribute(name)?.Value;
				if (text == null)
					return false;
				type = Nullable.GetUnderlyingType(type) ?? type;
				object value;
				try
				{
					if (type.IsEnum)
						value = Enum.Parse(type, text);
					else if (type == typeof(DateTime))
						value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
					else
						value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
				}
				catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
				{
					return false;
				}
				handler(value);
				return true;
			}

			/// <summary>
			/// Writes nothing for null; numbers, enums and dates are written so that they read back
			/// exactly.
			/// </summary>
			public void TrySetAttribute(string name, object value)
			{
				string text;
				switch (value)
				{
					case null:
						return;
					case Enum e:
						text = e.ToString();
						break;
					case double d:
						text = d.ToString("G17", CultureInfo.InvariantCulture);
						break;
					case float f:
						text = f.ToString("G9", CultureInfo.InvariantCulture);
						break;
					case DateTime t:
						text = t.ToString("o", CultureInfo.InvariantCulture);
						break;
					default:
						text = Convert.ToString(value, CultureInfo.InvariantCulture);
						break;
				}
				Element.SetAttributeValue(name, text);
			}
		}
	}
}

using System;
using System.Text;
using System.Xml;

namespace Fendania.CommonUtils
{
	public class XMLUtils
	{
		/// <summary>
		/// How a node's text is read: AsIs the whole inner text, AsTextNode only the node's own
		/// text and CDATA children, OnlyValue and LocaleValue the inner text without surrounding
		/// white space.
		/// </summary>
		public enum TextElems { AsIs, AsTextNode, OnlyValue, LocaleValue }

		/// <summary>
		/// Parses XML text; null when it does not parse.
		/// </summary>
		public static XmlDocument getXMLFromString(string XML)
		{
			XmlDocument Doc = new XmlDocument();
			try
			{
				Doc.LoadXml(XML);
			}
			catch (XmlException)
			{
				return null;
			}
			return Doc;
		}

		public static XmlNode getRootElement(XmlDocument Doc)
		{
			return Doc == null ? null : Doc.DocumentElement;
		}

		public static XmlNode getSingleNode(XmlNode Node, string XPath)
		{
			return Node == null ? null : Node.SelectSingleNode(XPath);
		}

		public static XmlNodeList getNodeList(XmlNode Node, string XPath)
		{
			return Node == null ? null : Node.SelectNodes(XPath);
		}

		public static string getNodeText(XmlNode Node, TextElems Elems = TextElems.AsIs)
		{
			if (Node == null)
			{
				return "";
			}
			switch (Elems)
			{
				case TextElems.AsTextNode:
					StringBuilder Result = new StringBuilder();
					foreach (XmlNode Child in Node.ChildNodes)
					{
						if (Child is XmlText || Child is XmlCDataSection)
						{
							Result.Append(Child.Value);
						}
					}
					return Result.ToString();
				case TextElems.OnlyValue:
				case TextElems.LocaleValue:
					return Node.InnerText.Trim();
				default:
					return Node.InnerText;
			}
		}

		public static string getChildNodeText(XmlNode Node, string Name, TextElems Elems = TextElems.AsIs)
		{
			return getNodeText(getSingleNode(Node, Name), Elems);
		}

		/// <summary>
		/// The attribute's value, or "" when the node or the attribute is missing.
		/// </summary>
		public static string getNodeAttribute(XmlNode Node, string Name)
		{
			XmlAttribute Attribute = Node == null || Node.Attributes == null ? null : Node.Attributes[Name];
			return Attribute == null ? "" : Attribute.Value;
		}

		public static XmlNode addRootNode(XmlDocument Doc, string Name)
		{
			return Doc.AppendChild(Doc.CreateElement(Name));
		}

		public static XmlNode addNode(XmlDocument Doc, XmlNode Parent, string Name)
		{
			return Parent.AppendChild(Doc.CreateElement(Name));
		}

		public static XmlNode addTextNode(XmlDocument Doc, XmlNode Parent, string Name, string Text)
		{
			XmlNode Node = addNode(Doc, Parent, Name);
			setNodeText(Doc, Node, Text);
			return Node;
		}

		public static XmlNode addCDataNode(XmlDocument Doc, XmlNode Parent, string Name, string Text)
		{
			XmlNode Node = addNode(Doc, Parent, Name);
			Node.AppendChild(Doc.CreateCDataSection(Text));
			return Node;
		}

		/// <summary>
		/// Returns the node at Path ("/A/B" from the document, "A/B" from Node), creating the
		/// elements that are missing on the way.
		/// </summary>
		public static XmlNode ensureNodeExists(XmlDocument Doc, XmlNode Node, string Path)
		{
			if (Path.StartsWith("/"))
			{
				Node = Doc;
			}
			foreach (string Name in Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Node = Node.SelectSingleNode(Name) ?? addNode(Doc, Node, Name);
			}
			return Node;
		}

		public static void setNodeText(XmlDocument Doc, XmlNode Node, string Text)
		{
			Node.InnerText = Text;
		}

		public static void updateOrAddChildNodeText(XmlDocument Doc, XmlNode Parent, string Name, string Text)
		{
			XmlNode Node = getSingleNode(Parent, Name);
			if (Node == null)
			{
				addTextNode(Doc, Parent, Name, Text);
			}
			else
			{
				setNodeText(Doc, Node, Text);
			}
		}

		/// <summary>
		/// Drops the characters that XML 1.0 forbids, unpaired surrogates included.
		/// </summary>
		public static string RemoveXMLInvalidChars(string Text)
		{
			StringBuilder Result = new StringBuilder(Text.Length);
			for (int i = 0; i < Text.Length; i++)
			{
				if (i + 1 < Text.Length && XmlConvert.IsXmlSurrogatePair(Text[i + 1], Text[i]))
				{
					Result.Append(Text, i++, 2);
				}
				else if (XmlConvert.IsXmlChar(Text[i]))
				{
					Result.Append(Text[i]);
				}
			}
			return Result.ToString();
		}

		/// <summary>
		/// Splits a code such as "en-US" into "en" and "US".
		/// </summary>
		public static void getLocaleValues(string Locale, out string Language, out string Country)
		{
			Language = Locale.Length >= 2 ? Locale.Substring(0, 2) : "";
			Country = Locale.Length >= 5 ? Locale.Substring(3, 2) : "";
		}
	}
}

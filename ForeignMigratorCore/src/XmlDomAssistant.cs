using System;
using System.Xml;

namespace ForeignMigratorCore
{
	/// <summary>
	/// A small helper over XmlDocument for reading and building XML documents.
	/// </summary>
	public class XmlDomAssistant
	{
		private XmlDocument m_doc = new XmlDocument();

		/// <summary>
		/// A new document with an empty root element of that name.
		/// </summary>
		public XmlDomAssistant(string rootElementName)
		{
			m_doc.AppendChild(m_doc.CreateElement(rootElementName));
		}

		/// <summary>
		/// Loads the file named by xmlOrFile when isFile is set, else parses xmlOrFile as XML text.
		/// </summary>
		public XmlDomAssistant(string xmlOrFile, bool isFile)
		{
			if (isFile)
				m_doc.Load(xmlOrFile);
			else
				m_doc.LoadXml(xmlOrFile);
		}

		public XmlNode GetRoot()
		{
			return m_doc.DocumentElement;
		}

		public XmlNode SelectNode(string xpath)
		{
			return m_doc.SelectSingleNode(xpath);
		}

		public XmlNodeList SelectNodes(string xpath)
		{
			return m_doc.SelectNodes(xpath);
		}

		public XmlNode SelectNode2(XmlNode context, string xpath)
		{
			return context.SelectSingleNode(xpath);
		}

		/// <summary>
		/// Appends a new element to parent and returns it.
		/// </summary>
		public XmlNode CreateNode(string name, XmlNode parent)
		{
			XmlNode node = m_doc.CreateElement(name);
			parent.AppendChild(node);
			return node;
		}

		/// <summary>
		/// Sets the attribute, replacing a value it already has.
		/// </summary>
		public void AddAttribute(XmlNode node, string name, string value)
		{
			((XmlElement)node).SetAttribute(name, value);
		}

		public string GetOuterXml()
		{
			return m_doc.OuterXml;
		}
	}
}

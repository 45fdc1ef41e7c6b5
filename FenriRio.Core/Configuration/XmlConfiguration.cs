/*
 * Parses an XML file into a tree of ConfigurationElement objects and hands that tree to a
 * subclass. Both constructors set the file name, load the file at once, and call
 * CompleteConfiguration only when a root was read. That call runs before the subclass constructor
 * body. Any load or parse error surfaces as a FenriRioException that wraps the original.
 */
using System;
using System.Xml;

namespace FenriRio.Core.Configuration {

	public abstract class XmlConfiguration {
		private static readonly Type XML_TEXT_TYPE = typeof(XmlText);

		public ConfigurationElement Root { get; private set; }
		public string XmlFile { get; private set; }

		protected XmlConfiguration() {
			// The default file is the subclass namespace plus .config; for example, namespace
			// My.App yields My.App.config.
			XmlFile = string.Format("{0}.config", GetType().Namespace);
			ReadConfiguration();
			if (Root != null) {
				CompleteConfiguration();
			}
		}

		protected XmlConfiguration(string filename) {
			XmlFile = filename;
			ReadConfiguration();
			if (Root != null) {
				CompleteConfiguration();
			}
		}

		protected abstract void CompleteConfiguration();

		private void ReadConfiguration() {

			try {
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(XmlFile);
				XmlNode rootNode = xmlDoc.DocumentElement;
				Root = ReadNode(rootNode);
			} catch (Exception e) {
				throw new FenriRioException(string.Format("Errore durante la lettura del file di configurazione {0}", XmlFile), e);
			}
		}

		private ConfigurationElement ReadNode(XmlNode xNode) {
			// Text nodes are dropped as children, and their text reaches the parent through
			// InnerText.
			if (xNode.GetType() == XML_TEXT_TYPE) {
				return null;
			}
			ConfigurationElement element = new ConfigurationElement(xNode.Name);

			if (xNode.Attributes != null) {
				foreach (XmlAttribute attribute in xNode.Attributes) {
					element.Attributes.Add(attribute.Name, attribute.Value);
				}
			}

			if (xNode.ChildNodes != null) {
				foreach (XmlNode childNode in xNode.ChildNodes) {
					ConfigurationElement child = ReadNode(childNode);
					if (child != null) {
						element.Children.Add(child);
					}
				}
			}

			// InnerText joins all descendant text, so an element with children gets their combined
			// text as its Value.
			if (xNode.InnerText != null) {
				element.Value = xNode.InnerText;
			}

			return element;
		}

		public ConfigurationElement this[string childName] {
			get {
				return Root[childName];
			}
		}
	}
}

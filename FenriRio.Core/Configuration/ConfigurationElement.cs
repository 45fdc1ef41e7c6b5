/*
 * Holds one node of a configuration tree (name, attributes, child nodes and text), which can be
 * read by child name or converted to a requested type.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenriRio.Core.Configuration {
	public class ConfigurationElement {
		public Dictionary<string, string> Attributes { get; private set; }
		public List<ConfigurationElement> Children { get; private set; }
		public string Name { get; private set; }
		public string Value { get; set; }

		public ConfigurationElement(string name) {
			Name = name;
			Attributes = new Dictionary<string, string>();
			Children = new List<ConfigurationElement>();
		}

		public ConfigurationElement this[string childName] {
			get {
				// The first match wins when names repeat, and the result is null when no child has
				// that name.
				return Children.FirstOrDefault(c => c.Name == childName);
			}
		}

		public T ValueAs<T>() {
			return (T)System.Convert.ChangeType(Value, typeof(T));
		}
	}
}

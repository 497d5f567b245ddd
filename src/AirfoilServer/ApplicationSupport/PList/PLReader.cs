/*
 * Parses an XML property list into a tree of PL elements, descending recursively from the root
 * value. A plist wrapper is stepped over to its first child element, and any other root element is
 * read as the value itself. Unknown element names, a wrapper with no child element, and numbers,
 * dates or data that do not parse all throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using SymeZa.AirfoilSpeakers.ApplicationSupport.PList;

namespace AirfoilServer.ApplicationSupport.PList {
	/// <summary>
	/// Reads an XML property list into its elements: dict, array, string, integer, real, true,
	/// false, date and data.
	/// </summary>
	public class PLReader {
		public PLElement Read(TextReader reader) {
			XmlReaderSettings settings = new XmlReaderSettings();
			// Ignoring the DTD and setting no resolver lets the DOCTYPE line that plists carry be
			// skipped without fetching anything.
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			XmlDocument document = new XmlDocument();
			document.Load(XmlReader.Create(reader, settings));

			XmlElement root = document.DocumentElement;
			if (root.Name == "plist") {
				root = FirstElement(root);
			}
			return ReadElement(root);
		}

		static XmlElement FirstElement(XmlNode node) {
			// Text, whitespace and comment nodes before the first element are skipped.
			foreach (XmlNode child in node.ChildNodes) {
				if (child is XmlElement) {
					return (XmlElement)child;
				}
			}
			throw new FormatException("Empty property list element " + node.Name);
		}

		static PLElement ReadElement(XmlElement element) {
			switch (element.Name) {
				case "dict":
					PLDictionary dict = new PLDictionary();
					string key = null;
					// Each key element sets the key for the value elements that follow, so a value
					// with no key before it is added with a null key.
					foreach (XmlNode child in element.ChildNodes) {
						if (!(child is XmlElement)) {
							continue;
						}
						if (child.Name == "key") {
							key = child.InnerText;
						} else {
							dict.Add(key, ReadElement((XmlElement)child));
						}
					}
					return dict;
				case "array":
					PLArray array = new PLArray();
					foreach (XmlNode child in element.ChildNodes) {
						if (child is XmlElement) {
							array.Add(ReadElement((XmlElement)child));
						}
					}
					return array;
				case "string":
					return new PLString(element.InnerText);
				case "integer":
					// Integer and real both become PLNumber, from a long or a double read with the
					// invariant culture.
					return new PLNumber(long.Parse(element.InnerText, CultureInfo.InvariantCulture));
				case "real":
					return new PLNumber(double.Parse(element.InnerText, CultureInfo.InvariantCulture));
				case "true":
					return new PLBoolean(true);
				case "false":
					return new PLBoolean(false);
				case "date":
					// Dates are converted to UTC.
					return new PLDate(DateTime.Parse(element.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
				case "data":
					// Data elements hold base64, which must decode.
					return new PLData(Convert.FromBase64String(element.InnerText));
			}
			throw new FormatException("Unknown property list element " + element.Name);
		}
	}
}

/*
 * Turns a filter tree into an XML string and back by walking it recursively. encode writes one
 * element per node under an xml root, and decode rebuilds simple and complex filters from those
 * elements. A string from GetDefStringFromFilter reads back as the same tree of properties,
 * operators, values and nesting.
 */
using System;
using System.Collections;
using System.Xml;

namespace SelraNix.ML.QSS
{
	/// <summary>
	/// Encodes a filter tree as the definition string kept in the filters store, and decodes it.
	/// The string is XML, for example
	/// &lt;xml&gt;&lt;complex op="AND"&gt;&lt;simple prop="ItemSubject" op="FILTERFIELD_EQ" value="x"/&gt;&lt;/complex&gt;&lt;/xml&gt;.
	/// </summary>
	public static class QuarFilterCoDec
	{
		public static string GetDefStringFromFilter(IQuarFilterBase filter)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("xml");
			doc.AppendChild(root);
			// The whole tree hangs under the single root element, and the reader takes only the
			// root's first child as the top filter.
			root.AppendChild(encode(doc, filter));
			return doc.OuterXml;
		}

		public static IQuarFilterBase GetFilterFromDefString(string defString)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(defString);
			// The first child must be an element: a root holding nothing, or holding text first,
			// gives null rather than a filter.
			XmlElement node = doc.DocumentElement.FirstChild as XmlElement;
			return node == null ? null : decode(node);
		}

		private static XmlElement encode(XmlDocument doc, IQuarFilterBase filter)
		{
			XmlElement el;
			if (filter is IQuarSimpleFilter)
			{
				IQuarSimpleFilter simple = (IQuarSimpleFilter)filter;
				el = doc.CreateElement("simple");
				el.SetAttribute("prop", simple.FilterProp);
				// The operator is stored by its enum name, which decode parses back with
				// Enum.Parse.
				el.SetAttribute("op", simple.FilterOperator.ToString());
				el.SetAttribute("value", simple.FilterPropValue);
			}
			else
			{
				IQuarComplexFilter complex = (IQuarComplexFilter)filter;
				el = doc.CreateElement("complex");
				el.SetAttribute("op", complex.ExpressionOperator.ToString());
				IEnumerator ie = complex.getConditions();
				while (ie.MoveNext())
				{
					el.AppendChild(encode(doc, (IQuarFilterBase)ie.Current));
				}
			}
			return el;
		}

		private static IQuarFilterBase decode(XmlElement el)
		{
			// Any element not named simple is read as complex; a missing op attribute reads as an
			// empty string and makes Enum.Parse throw.
			if (el.Name == "simple")
			{
				return new QuarSimpleFilter(el.GetAttribute("prop"),
					(FILTEROPERATORS)Enum.Parse(typeof(FILTEROPERATORS), el.GetAttribute("op")),
					el.GetAttribute("value"));
			}
			QuarComplexFilter complex = new QuarComplexFilter((EXPRESSIONOPERATORS)Enum.Parse(typeof(EXPRESSIONOPERATORS), el.GetAttribute("op")));
			foreach (XmlNode child in el.ChildNodes)
			{
				if (child is XmlElement)
				{
					complex.addCondition(decode((XmlElement)child));
				}
			}
			return complex;
		}
	}
}

using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml.XPath;


using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    /// <summary>
    /// Utility class for creating field->value dictionaries from elements.
    /// </summary>
    public class XmlMessageElement
    {
        public XElement Element { get; set; }
        public IDictionary<string, Object> Fields { get; set; }
        public IDictionary<string, string> Queries { get; set; }

        /// <summary>
        /// Create a field map and query map from an element, finding additional values using the 
        /// connection and search queries in the XML. 
        /// </summary>
        public static XmlMessageElement ParseFrom(XElement element, XmlTableMap xmlTableMap, IUniClientConnection connection = null)
        {
            XmlMessageElement result = new XmlMessageElement();
            result.Element = element;
            result.Fields = new Dictionary<string, Object>();
            result.Queries = new Dictionary<string, string>();

            // Attributes first, these are prepared when XmlMessage is read (as they can't be
            // used to run any SQL anyway).
            foreach (XAttribute attribute in element.Attributes())
            {
                string attributeName = attribute.Name.ToString();
                if (xmlTableMap.Contains(attributeName) &&
                    xmlTableMap[attributeName].XmlType == XmlFieldMappingXmlType.Attribute)
                {
                    string fieldName = xmlTableMap[attributeName].Field;
                    result.Fields[fieldName] = attribute.Value;
                }
            }

            // Child elements map to fields, and can be converted into SQL queries to get the
            // right value.
            foreach (XElement childElement in element.Elements())
            {
                string elementName = childElement.Name.ToString();
                if (xmlTableMap.Contains(elementName))
                {
                    // Filled with either values or queries
                    XmlFieldMapping mapping = xmlTableMap[elementName];

                    if (mapping.XmlType == XmlFieldMappingXmlType.Element)
                    {
                        string fieldName = mapping.Field;

                        bool isQuery = false;
                        try
                        {
                            isQuery = childElement.Attribute("Query").Value.TryTo<bool>();
                        }
                        catch (NullReferenceException) { }

                        if (isQuery)
                        {
                            string query = childElement.Value;
                            result.Queries[fieldName] = query;

                            if (connection != null)
                            {
                                // Eagerly solve the query, populates result
                                Object queryResult = connection.GetSQL(query);
                                if (queryResult != null && queryResult != DBNull.Value)
                                {
                                    // Truncate string IDs
                                    if (queryResult.GetType() == typeof(string))
                                    {
                                        queryResult = 
                                            mapping.MaxLength != null ? ((string)queryResult).Left((int)mapping.MaxLength) :
                                            queryResult;
                                    }

                                    result.Fields[fieldName] = queryResult;
                                }
                            }
                        }
                        else
                        {
                            result.Fields[fieldName] = mapping.MaxLength != null ? childElement.Value.Left((int)mapping.MaxLength) :
                                childElement.Value;
                        }
                    }
                }
            }

            return result;
        }
    }
}

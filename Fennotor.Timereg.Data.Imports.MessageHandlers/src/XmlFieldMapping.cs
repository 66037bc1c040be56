/*
 * Describes one mapping row: an XML name, whether it is an attribute or element, the target field,
 * and an optional truncation length.
 */
using System;


namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    public enum XmlFieldMappingXmlType
    {
        None,
        Attribute,
        Element
    }

    public class XmlFieldMapping
    {
        public String XmlName { get; set; }
        public XmlFieldMappingXmlType XmlType { get; set; }
        public String Field { get; set; }
        public int? MaxLength { get; set; }
    }
}

/*
 * Field mappings keyed by XmlName, so adding two mappings with the same name throws.
 */
using System.Collections.ObjectModel;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    public class XmlTableMap : KeyedCollection<string, XmlFieldMapping>
    {
        protected override string GetKeyForItem(XmlFieldMapping item)
        { 
            return item.XmlName;
        }
    }
}

using System.Xml.Linq;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    public partial class XmlMessageHandler
    {
        /// <summary>
        /// Writes the order's published-on-web info, each element of the action that
        /// PublishedOnWebOrderInfoMap names, to its column of the order's SC_OrdreHead row.
        /// </summary>
        void OrderPublish(XElement actionElement)
        {
            int orderref = GetElement<int>(actionElement, "OrderRef", true);

            foreach (var map in PublishedOnWebOrderInfoMap)
            {
                XElement element = actionElement.Element(map.Key);
                if (element != null)
                    Connection.Execute("UPDATE t..SC_OrdreHead SET " + map.Value + " = @1 WHERE uniOrdreNo = @2", element.Value, orderref);
            }
        }
    }
}

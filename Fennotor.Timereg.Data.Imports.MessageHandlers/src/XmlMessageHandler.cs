/*
 * Imports an XML message into the database: Setup reads a mapping layout into per-section
 * XmlTableMap caches, and Handle then walks the root's children, dispatching each by name to table
 * updates, actions, order saves, dimension upserts or customer upserts. Each handler turns its
 * element into a field dictionary through XmlMessageElement.ParseFrom with the matching section
 * map plus any UserDefined children, then writes it through Connection. Customers cascade to
 * addresses, phones, emails and contacts, which are linked by a name ID drawn from a number
 * series. Setup must run before Handle, because every map stays null until then.
 */
using System;
using System.Linq;

using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Dynamic;
using System.Text.RegularExpressions;



using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

using Fennotor.Interop.UniV3;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.Orders;

using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.Data.UniV3;
using Fennotor.Interop.UniV3.Data.UniC;

using System.Data;
using System.Data.Entity;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    /// <summary>
    /// UniMobile message handler that parses an XML message.
    /// </summary>
    public partial class XmlMessageHandler : MessageHandler
    {
        // Cache of element mappings are stored for easy access
        IDictionary<string, XmlTableMap> XmlFieldMaps;

        /// <summary>
        /// These hold the eight sections that ScanMappingLayout looks up by name; a layout missing
        /// any of them makes Setup throw KeyNotFoundException.
        /// </summary>
        XmlTableMap OrderHeaderMap;
        XmlTableMap OrderRowMap;
        XmlTableMap DimensionMap;
        XmlTableMap CustomerMap;
        XmlTableMap ContactMap;
        XmlTableMap AddressMap;
        XmlTableMap PhoneMap;
        XmlTableMap EmailMap;

        /// <summary>
        /// Static and shared by all instances; each key is paired with another name, for example
        /// OrderFinishDate with FinishedOrderDate.
        /// </summary>
        static Dictionary<string, string> PublishedOnWebOrderInfoMap = new Dictionary<string, string>()
        {
            { "OrderStatus", "OrderStatus" },
            { "OrderFinishDate", "FinishedOrderDate" },
            { "MainResponsible", "MainResponsibleOnMobil" },
            { "FinishedOrder", "FinishedOrder" }
        };

        /// <summary>
        /// Layout codes are matched exactly and case-sensitively, so "a" or an empty cell gives
        /// None, and ParseFrom ignores mappings of that type.
        /// </summary>
        XmlFieldMappingXmlType GetXmlTypeByName(string xmlTypeString)
        {
            switch (xmlTypeString)
            {
                case "A": return XmlFieldMappingXmlType.Attribute;
                case "E": return XmlFieldMappingXmlType.Element;
            }
            return XmlFieldMappingXmlType.None;
        } 

        private void ScanMappingLayout()
        {
            XmlFieldMaps = new Dictionary<string, XmlTableMap>();

            // Reads the layout as a grid addressed by column name and row number.
            CText Cx = UniLayout.Load(Connection, "TimTransImportMessagesOrderXmlHandler").ToCText(true);
            // Rows with an empty Section cell inherit the last section seen, so a layout whose
            // first data row has no Section makes the lookup below throw KeyNotFoundException.
            string Section = "";
            
            // Reading starts at row 2; row 1 is never read as a mapping.
            for (int Row = 2; Row <= Cx.RowCount; Row++)
            {
                string ReadSection = Cx["Section", Row];
                if (ReadSection.Length > 0)
                {
                    Section = ReadSection;
                    // Naming the same section twice makes this Add throw ArgumentException.
                    XmlFieldMaps.Add(Section, new XmlTableMap());
                }

                XmlTableMap XmlTableEntry = XmlFieldMaps[Section];

                string XmlName = Cx["XmlName", Row];
                // A row may only name a section; it then adds no mapping.
                if (XmlName.Length >= 1)
                {
                    // Two mappings with the same XmlName in one section make this Add throw, since
                    // XmlTableMap is keyed by XmlName.
                    XmlTableEntry.Add(new XmlFieldMapping
                    {
                        XmlName = XmlName,
                        XmlType = GetXmlTypeByName(Cx["XmlType", Row]),
                        Field = Cx["Field", Row],
                        MaxLength = Cx["MaxLength", Row].TryTo<int?>()
                    });
                }
            }

            OrderHeaderMap = XmlFieldMaps["OrderHeader"];
            OrderRowMap = XmlFieldMaps["OrderRow"];
            DimensionMap = XmlFieldMaps["Dimension"];
            CustomerMap = XmlFieldMaps["Customer"];
            ContactMap = XmlFieldMaps["Contact"];
            AddressMap = XmlFieldMaps["Address"];
            PhoneMap = XmlFieldMaps["Phone"];
            EmailMap = XmlFieldMaps["Email"];
        }

        /// <summary>
        /// Re-running Setup rebuilds every map from the layout, so layout changes are picked up
        /// before the next batch of messages.
        /// </summary>
        public override void Setup()
        {
            ScanMappingLayout();
        }

        public override bool Handle(int type, Object data, object parameter = null)
        {
            // The message must arrive as a string of XML; other types fail this cast and malformed
            // text makes Parse throw.
            string messageData = (string)data;
            XDocument messageXmlDocument = XDocument.Parse(messageData);

            // Iterate the elements of the document
            foreach (XElement element in messageXmlDocument.Root.Elements())
            {
                string elementName = element.Name.ToString();
                // Children with any other name are skipped without error.
                switch (elementName)
                {
                    case "UpdateTable":
                        UpdateTable(element);
                        break;

                    case "Action":
                        HandleAction(element);
                        break;

                    case "Order":
                        // A failed order save stops the loop, so later elements in the same
                        // message are not handled and earlier ones stay as already written.
                        if (!HandleOrderElement(element))
                            return false;
                        break;

                    case "Dimension":
                        // Its result is not checked; dimension problems surface only as
                        // exceptions.
                        HandleDimensionElement(element);
                        break;

                    case "Customer":
                        // A negative customer result stops processing the same way as a failed
                        // order.
                        if (HandleCustomerElement(element) < 0)
                            return false;
                        break;

                }
            }

            return true;
        }


        void HandleAction(XElement actionElement)
        {
            // A missing Type attribute makes Value throw NullReferenceException rather than the
            // unknown-action exception.
            string actionType = actionElement.Attribute("Type").Value;
            switch (actionType)
            {
                case "OrderClose":
                    OrderClose(actionElement);
                    break;

                case "OrderPublish":
                    OrderPublish(actionElement);
                    break;

                default:
                    throw new XmlUnknownActionMessageHandlerException(actionType);
            }
        }

        // Names and conditions can't be parameters: a name is a table (db..table) or column name, and a
        // condition compares columns with numbers or quoted text, joined by AND.
        static readonly Regex SqlName = new Regex(@"^\w+(\.\.\w+)?$");
        /// <summary>
        /// Empty input matches because the group may repeat zero times, so an absent Where yields
        /// no WHERE clause at all.
        /// </summary>
        static readonly Regex SqlCondition = new Regex(@"^\s*(\w+\s*((=|<>|<=|>=|<|>)\s*(-?\d+(\.\d+)?|'[^'\\]*')|\s+IS\s+(NOT\s+)?NULL)\s*(AND\s+|$))*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Runs one UPDATE statement per column element on the given table, with the element's text as
        /// the value.
        /// </summary>
        void UpdateTable(XElement actionElement)
        {
            // A missing Table throws ParameterNotFoundMessageHandlerException, while an empty one
            // fails SqlName below.
            string table = this.GetAttribute<string>(actionElement, "Table", true);
            string tableWhere = this.GetAttribute<string>(actionElement, "Where", false, "");
            if (!SqlName.IsMatch(table))
                throw new XmlRequiredParameterMissingOrInvalidException(actionElement, "Table");
            if (!SqlCondition.IsMatch(tableWhere))
                throw new XmlRequiredParameterMissingOrInvalidException(actionElement, "Where");

            // Each column is a separate statement; a validation failure on a later column throws
            // after earlier columns were already updated.
            foreach (XElement columnElement in actionElement.Elements("Column"))
            {
                string columnName = this.GetAttribute<string>(columnElement, "Name", true);
                string columnWhere = this.GetAttribute<string>(columnElement, "Where", false, "");
                string value = columnElement.Value;
                if (!SqlName.IsMatch(columnName))
                    throw new XmlRequiredParameterMissingOrInvalidException(columnElement, "Name");
                if (!SqlCondition.IsMatch(columnWhere))
                    throw new XmlRequiredParameterMissingOrInvalidException(columnElement, "Where");

                // Example: table Where "A = 1" and column Where "B IS NULL" combine to "WHERE A =
                // 1 AND B IS NULL"; with both empty, the UPDATE targets every row of the table.
                string whereClause = tableWhere;
                if (columnWhere.Length > 0)
                    whereClause = whereClause + (whereClause.Length > 0 ? " AND " : "") + columnWhere;
                if (whereClause.Length > 0)
                    whereClause = "WHERE " + whereClause;

                // Only the value travels as the @1 parameter; table, column and conditions are
                // inserted as text, which is why they are checked against the patterns first.
                string sql = "UPDATE " + table + " SET " + columnName + " = @1 " + whereClause;
                Connection.Execute(sql, value);
            }
        }


        void OrderClose(XElement actionElement)
        {
            // A missing OrderRef throws; a non-numeric one becomes 0 through the FormatException
            // fallback in GetElement<int>.
            int orderref = GetElement<int>(actionElement, "OrderRef", true);

            int dimTall;
            using (UniCDbContext uniCContext = new UniCDbContext(Connection.GetDbConnection("c..")))
            {
                var order = uniCContext.ORDRE.Where(x => x.Ordrenr == orderref).FirstOrDefault();
                if (order == null)
                    return;// If no order was found; ignore
                // A null dim1 is kept as 0 and used as the Dim1 key in the contract update below.
                dimTall = order.dim1 ?? 0;
                order.ms_avsluttet = -1;
                // The order is marked before the setting is read, so the mark is saved whatever
                // the setting says.
                uniCContext.SaveChanges();
            }
            // A missing setting reads as "0"; any other value, not just "1", enables the
            // close-date updates.
            bool setProjectAndOrderCloseDate = Connection.GetSQLDefault<string>("select top 1 SValue from t..MSSettings where SKey = 'TimeregMobil_SetProjectAndOrderCloseDate'", "0") != "0";

            if (setProjectAndOrderCloseDate)
            {
                // Converting GETDATE to text with style 104 and back drops the time part, so
                // HiddenFinishDate gets today at midnight while the contract FinishDate below
                // keeps the current time.
                Connection.Execute("UPDATE t..SC_OrdreHead SET HiddenFinishDate = CONVERT(DATETIME,CONVERT(VARCHAR(10),GETDATE(),104),104) WHERE uniOrdreNo = @1", orderref);
                Connection.Execute("UPDATE c..OrderContract SET FinishDate = GETDATE() WHERE Dim1 = @1", dimTall);
            }
        }

        bool HandleOrderElement(XElement orderElement)
        {
            UniOrder order = new UniOrder(Connection);

            // Extract header values
            XmlMessageElement headerElement = 
                XmlMessageElement.ParseFrom(orderElement, OrderHeaderMap, Connection);
            // UserDefined children are added with Add, so a duplicate No, or a mapped field
            // already named Userdefined_N, throws ArgumentException.
            ParseUserDefinedElements(headerElement);

            // Later values overwrite earlier ones, since the indexer replaces existing header
            // keys.
            foreach (var field in headerElement.Fields)
                order.Header[field.Key] = field.Value;

            // Extract rows
            foreach (XElement rowElement in orderElement.Elements("Row"))
            {
                // Every field key must be a column of the rows table; the DataRow indexer throws
                // for an unknown name.
                DataRow row = order.Rows.NewRow();

                XmlMessageElement rowXmlElement =
                    XmlMessageElement.ParseFrom(rowElement, OrderRowMap, Connection);
                ParseUserDefinedElements(rowXmlElement);

                foreach (var field in rowXmlElement.Fields)
                    row[field.Key] = field.Value;

                order.Rows.Rows.Add(row);
            }

            // Nothing is written for the order until Save, so the header and all rows are saved
            // together.
            return order.Save();
        }


        int HandleDimensionElement(XElement element)
        {
            // A Type that is missing throws, while one that is present but not numeric becomes 0
            // and is rejected below.
            int type = this.GetAttribute<int>(element, "Type", true);
            int tall = this.GetAttribute<int>(element, "Ref", false, 0);

            // Parsing runs before the Type check, so query mappings in the Dimension section
            // execute even for an element that is then rejected.
            XmlMessageElement xmlElement = XmlMessageElement.ParseFrom(element, DimensionMap, Connection);

            if (type == 0)
                throw new XmlRequiredParameterMissingOrInvalidException(element, "Type");

            // Next Dimtall based on type if not set
            if (tall <= 0)
                tall = Connection.GetSQLDefault<int>("SELECT MAX(DimTall) FROM y..Dimensjon WHERE DimType = @1", 0, type) + 1;

            // Check if dimension entry exists
            int ID = Connection.GetSQLDefault<int>("SELECT ID FROM y..Dimensjon WHERE DimType = @1 AND DimTall = @2", -1, type, tall);

            ParseUserDefinedElements(xmlElement);

            var keys = new Dictionary<string, object>() { { "DimType", type }, { "DimTall", tall } };
            return Connection.UpdateOrInsert("y..Dimensjon", "ID", ID, xmlElement.Fields, keys);
        }


        int HandleContactElement(XElement element, IDictionary<string, Object> fields = null)
        {
            XmlMessageElement contactXmlElement = XmlMessageElement.ParseFrom(element, ContactMap, Connection);
            // Caller fields such as FK_Type and FK_ID are merged in after parsing.
            contactXmlElement.Fields.MergeFrom(fields);

            // Generate a fresh name link
            NumberSeries numNameLink = new NumberSeries(Connection, "c..NrSerie", 3, 8, 4);
            // Uses the same series arguments as the customer name ID, so contacts and customers
            // draw from one name ID sequence.
            int nameLinkID = numNameLink.GetNext();
            if (nameLinkID < 0)
                throw new ErrorGettingFreeNameIdException();
            // Add throws if the contact mapping already produced a NameLink field.
            contactXmlElement.Fields.Add("NameLink", nameLinkID);

            // Insert the new contact
            int contactID = Connection.UpdateOrInsert("c..c_Contacts", "ID", -1, contactXmlElement.Fields);

            // ID -1 is passed as the key for a new row; a non-positive result aborts before the
            // name row and children are written.
            if (contactID <= 0)
                return -1;

            // Insert the temporary name into the name table
            var nameFields = new Dictionary<string, object>() { { "Name", contactXmlElement.Fields["Name"] } };
            if (Connection.UpdateOrInsert("c..c_Name", "ID", nameLinkID, nameFields) < 0)
                return -1;

            // Every address, phone and email under the contact is tied to the new name link.
            var childFields = new Dictionary<string, object>() { { "NameLink", nameLinkID } };
            foreach (XElement childElement in element.Elements("Address"))
                HandleAddressElement(childElement, childFields);
            foreach (XElement childElement in element.Elements("Phone"))
                HandlePhoneElement(childElement, childFields);
            foreach (XElement childElement in element.Elements("Email"))
                HandleEmailElement(childElement, childFields);
            return contactID;
        }

        int HandleAddressElement(XElement element, IDictionary<string, Object> fields)
        {
            XmlMessageElement addressXmlElement = XmlMessageElement.ParseFrom(element, AddressMap, Connection);
            addressXmlElement.Fields.MergeFrom(fields);
            return Connection.UpdateOrInsert("c..c_Address", "ID", -1, addressXmlElement.Fields);
        }

        int HandlePhoneElement(XElement element, IDictionary<string, Object> fields)
        {
            XmlMessageElement phoneXmlElement = XmlMessageElement.ParseFrom(element, PhoneMap, Connection);
            phoneXmlElement.Fields.MergeFrom(fields);
            return Connection.UpdateOrInsert("c..c_Phone", "ID", -1, phoneXmlElement.Fields);
        }

        int HandleEmailElement(XElement element, IDictionary<string, Object> fields)
        {
            XmlMessageElement emailXmlElement = XmlMessageElement.ParseFrom(element, EmailMap, Connection);
            emailXmlElement.Fields.MergeFrom(fields);
            return Connection.UpdateOrInsert("c..c_email", "ID", -1, emailXmlElement.Fields);
        }

        // Helper that builds the user defined field name from the element's number
        string ParseUserDefinedElement(XElement element)
        {
            // A missing No attribute throws NullReferenceException and a non-numeric one fails
            // To<int>; "No=3" gives "Userdefined_3".
            int fieldNo = element.Attribute("No").Value.To<int>();
            return "Userdefined_" + fieldNo;
        }

        void ParseUserDefinedElements(XmlMessageElement xmlMessageElement)
        {
            IEnumerable<XElement> elements = xmlMessageElement.Element.Elements("UserDefined");
            foreach (XElement element in elements)
                xmlMessageElement.Fields.Add(ParseUserDefinedElement(element), element.Value);
        }


        int HandleCustomerElement(XElement element)
        {
            // A Ref of 0 or below, or none, means a new customer; a positive Ref updates that
            // account.
            int kontonr = this.GetAttribute<int>(element, "Ref", false, -1);
            // A missing Name gives an empty string, which is still written to the name table;
            // longer names are cut to 50 characters.
            string name = this.GetElement<string>(element, "Name", false, "").Left(50);

            XmlMessageElement xmlElement = XmlMessageElement.ParseFrom(element, CustomerMap, Connection);

            // A new customer, prepare a new Kontonr
            int nameID;

            // Update
            if (kontonr > 0)
            {
                // An account with no DEBITOR row gets -1, which leads to a new name ID below.
                nameID = Connection.GetSQLDefault<int>("SELECT NameID FROM c..DEBITOR WHERE Kontonr = @1", -1, kontonr);
            }
            // Insert
            else
            {
                // A negative number from the series aborts the customer with -1 before anything is
                // written.
                NumberSeries numKontonr = new NumberSeries(Connection, "c..NrSerie", 3, 7, 3);
                kontonr = numKontonr.GetNext();
                if (kontonr < 0)
                    return -1;

                nameID = -1;
            }

            // An existing customer keeps its NameID, which is then not part of the written fields;
            // only a new or unlinked one gets a fresh ID.
            if (nameID <= 0)
            {
                NumberSeries numNameLink = new NumberSeries(Connection, "c..NrSerie", 3, 8, 4);
                nameID = numNameLink.GetNext();
                if (nameID < 0)
                    return -1;
                xmlElement.Fields.Add("NameID", nameID);
            }

            ParseUserDefinedElements(xmlElement);
            // The result becomes the account number that contacts are linked to; zero or below
            // aborts.
            kontonr = Connection.UpdateOrInsert("c..DEBITOR", "Kontonr", kontonr, xmlElement.Fields);
            if (kontonr <= 0)
                return -1;
  
            // Insert into name table
            var nameFields = new Dictionary<string, object>() { { "Name", name } };
            if (Connection.UpdateOrInsert("c..c_Name", "ID", nameID, nameFields) < 0)
                return -1;

            // Add child elements, first delete all existing ones
            IEnumerable<XElement> addressElements = element.Elements("Address");
            // Each child kind is replaced only when the message has at least one element of that
            // kind; an absent kind leaves existing rows untouched.
            if (addressElements.Count() > 0)
            {
                Connection.Execute("DELETE FROM c..c_Address WHERE NameLink = @1", nameID);

                // Then insert child elements
                var childFields = new Dictionary<string, object>() { { "NameLink", nameID } };
                foreach (XElement childElement in addressElements)
                    HandleAddressElement(childElement, childFields);
            }

            IEnumerable<XElement> phoneElements = element.Elements("Phone");
            if (phoneElements.Count() > 0)
            {
                Connection.Execute("DELETE FROM c..c_Phone WHERE NameLink = @1", nameID);

                // Then insert child elements
                var childFields = new Dictionary<string, object>() { { "NameLink", nameID } };
                foreach (XElement childElement in phoneElements)
                    HandlePhoneElement(childElement, childFields);
            }

            IEnumerable<XElement> emailElements = element.Elements("Email");
            if (emailElements.Count() > 0)
            {
                Connection.Execute("DELETE FROM c..c_email WHERE NameLink = @1", nameID);

                // Then insert child elements
                var childFields = new Dictionary<string, object>() { { "NameLink", nameID } };
                foreach (XElement childElement in emailElements)
                    HandleEmailElement(childElement, childFields);
            }

            // If contacts are present, delete all old ones, then insert the new ones
            var contactElements = element.Elements("Contact");
            {
                // Contacts are attached with type 0 and the account number, the same pair the
                // existing-contact query below selects.
                var fields = new Dictionary<string, object>() { { "FK_Type", 0 }, { "FK_ID", kontonr } };

                if (contactElements.Count() > 0)
                {
                    IList<int> existingContactIds = Connection.GetList<int>("SELECT ID FROM c..c_Contacts WHERE ISNULL(FK_Type,0) = 0 AND FK_ID = @1", kontonr);
                    if (existingContactIds.Count > 0)
                    {
                        // Existing contacts are removed through a late-bound COM object created by
                        // ProgID, not by a direct SQL delete.
                        dynamic debCards = Microsoft.VisualBasic.Interaction.CreateObject("uf_KundekortLib.uf_Kundekort");
                        debCards.us = Connection.US;
                        debCards.CurrentID = kontonr;
                        foreach (int existingContactId in existingContactIds)
                            debCards.DeleteContact(existingContactId);
                    }

                    // Each contact gets its own fresh name link from HandleContactElement.
                    foreach (XElement childElement in contactElements)
                        HandleContactElement(childElement, fields);
                }
            }
            return kontonr;

        }   
    }
}

-- The XML message handler's mapping: for each Section (the kind of element) the message's names
-- (XmlName, an attribute A or an element E) and the ERP column (Field) each goes to, cut to MaxLength.
INSERT INTO uniadmin.adm_Layout (Name, Type, Content) VALUES
('TimTransImportMessagesOrderXmlHandler', 'latDx', 'Section|XmlName|XmlType|Field|MaxLength
OrderHeader|Ref|A|Ordrenr|
|Customer|E|Kontonr|
|Dimension|E|dim1|
|Text|E|Tekst|100
OrderRow|Article|E|Artikkelnr|30
|Text|E|Tekst|100
|Quantity|E|Antall|
|Price|E|Pris|
Dimension|Name|E|Navn|100
Customer|OrgNo|E|Orgnr|20
Contact|Name|E|Name|100
|Title|E|Title|50
Address|Street|E|Address|100
|Zip|E|Zip|10
|City|E|City|50
Phone|Type|A|Type|10
|Number|E|Number|30
Email|Address|E|Email|100');

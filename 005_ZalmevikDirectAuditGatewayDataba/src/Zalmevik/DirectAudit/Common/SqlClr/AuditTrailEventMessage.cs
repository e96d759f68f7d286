/*
 * Defines the object tree that XmlSerializer maps an audit event message document onto. A message
 * holds products, and each product holds event groups and categories. Each category holds event
 * IDs, and each event ID holds its parameters, localized formats and group references.
 */
using System;
using System.Xml.Serialization;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
	/// <summary>
	/// This class for serializing audit event message xml file.
	/// </summary>
    [Serializable]
	public class AuditTrailEventMessage
	{
		public AuditTrailEventMessage()
		{
		}
	
		/// <summary>
		/// XmlElement on an array writes each item as a repeated Products element directly under
		/// the root, with no wrapping element; the arrays below follow the same rule.
		/// </summary>
		[XmlElementAttribute("Products", typeof(Product[]))]
		public Product[] Products;
	}
	
    [Serializable]
	public class Product
	{
		public string Name;
		public string Vendor;
		public string Version;

		[XmlElementAttribute("AuditEventGroups", typeof(AuditEventGroup[]))]
		public AuditEventGroup[] AuditEventGroups;
	
		[XmlElementAttribute("Categories", typeof(Category[]))]
		public Category[] Categories;
	}
	
    [Serializable]
	public class Category
	{
		public string Name;
		[XmlElementAttribute("CategoryID")]
		public int CategoryID;

		[XmlElementAttribute("EventIDs", typeof(EventID[]))]
		public EventID[] EventIDs;		
	}
	
    [Serializable]
	public class EventID
	{
		/// <summary>
		/// Serialized as an EventID element even though the field is named Id; Parameter.Id
		/// likewise maps to a Parameter element.
		/// </summary>
		[XmlElementAttribute("EventID")]
		public int Id;
		public short Level;
		public string EventName;
		public string Result;
		public bool HasRole;
		public string AuditType;
	
		[XmlElementAttribute("Parameters", typeof(Parameter[]))]
		public Parameter[] Parameters;

		[XmlElementAttribute("Formats", typeof(Format[]))]
		public Format[] Formats;	
		
		[XmlElementAttribute("EventGroups", typeof(EventGroup[]))]
		public EventGroup[] EventGroups;
	}
	
    [Serializable]
	public class AuditEventGroup
	{
		public int ID;
		public string Name;
		public string Description;
		public int LocaleID;
	}

    [Serializable]
	public class EventGroup
	{
		public int ID;
		public bool Visible;
	}

    [Serializable]
	public class Parameter
	{
		[XmlElementAttribute("Parameter")]
		public short Id;
		public string Name;
		public short Type;
		public string Description;
	}
	
    [Serializable]
	public class Format
	{
		public int Locale;
		public string Message;
		public string Description;
	}
}

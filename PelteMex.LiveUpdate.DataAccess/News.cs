/*
 * Holds one news item and converts it between a database row, a "news" XML element and the object
 * itself. FromRow reads a fixed column layout, while FromXml overwrites only the fields present in
 * the node and keeps the constructor defaults for the rest. ToXml writes dates in the same
 * yyyy-MM-dd form that FromXml parses, so a saved file can be read back. IsExpired decides
 * visibility from the publish flag and the start and end dates.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;

using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
	/// <summary>
	/// Rappresenta le news del sito
	/// </summary>
	public class News
	{
		private static readonly ILog logger = LogManager.GetLogger (typeof (News));

		private string id;
		private string title;
		private string description;
		private DateTime date;
		private DateTime startDate;
		private DateTime endDate;
		private bool publish;

		public string Id
		{
			get { return id; }
			set { id = value; }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public DateTime Date
		{
			get { return date; }
			set { date = value; }
		}

		public DateTime StartDate
		{
			get { return startDate; }
			set { startDate = value; }
		}

		public DateTime EndDate
		{
			get { return endDate; }
			set { endDate = value; }
		}

		public bool Publish
		{
			get { return publish; }
			set { publish = value; }
		}

		public News ()
		{
			// The "N" format gives 32 hex digits with no hyphens, the same form FromRow produces,
			// so new and loaded items share one key format.
			id = Guid.NewGuid ().ToString ("N");
			title = string.Empty;
			description = string.Empty;
			date = DateTime.Now;
			startDate = DateTime.Now;
			// Defaults make a new item eligible for one month from now, but with publish false
			// IsExpired still reports it expired until the flag is set.
			endDate = DateTime.Now.AddMonths (1);
			publish = false;
		}

		/// <summary>
		/// Determina se la news è scaduta
		/// </summary>
		public bool IsExpired()
		{
			// Unpublished items are always reported as expired; only published ones get the date
			// check.
			bool retVal = true;

			if (publish == true)
			{
				DateTime today = DateTime.Now;
				// Both bounds are compared with today at midnight, so their time of day matters:
				// an endDate of today 00:00 keeps the item live all day, while a startDate of
				// today 10:00 is later than today.Date and marks it expired for all of today.
				retVal = ((today.Date < startDate) || (DateTime.Now.Date > endDate));
			}

			return retVal;
		}

		/// <summary>
		/// Popola la istanza a partire da una SqlDataReader
		/// </summary>
		public void FromRow(SqlDataReader reader)
		{
			// Columns are read by position (0 Id as GUID, 1 Title, 2 Description, 3 Date, 4
			// StartDate, 5 EndDate, 6 Publish), so every SELECT feeding this must list them in
			// that order; GetString throws on a database null.
			this.id = reader.GetGuid(0).ToString("N");	
			this.title = reader.GetString(1);
			this.description = reader.GetString (2);
			this.date = reader.GetDateTime(3);
			this.startDate = reader.GetDateTime(4);
			this.endDate = reader.GetDateTime(5);
			this.publish = reader.GetBoolean(6);
		}

		/// <summary>
		/// Popola la istanza a partire da un XmlNode di tipo "news"
		/// </summary>
		/// <param name="root">news</param>
		public void FromXml(XmlNode root)
		{
			string t = String.Empty;

			this.id = XmlUtility.GetInnerText(root, "@id");

			t = XmlUtility.GetInnerText (root, "title");
			if (String.IsNullOrEmpty (t) == false)
				this.title = t.Trim ();
			
			// Read as inner XML rather than text so that markup in the description survives; ToXml
			// writes it back with InnerXml.
			t = XmlUtility.GetInnerXml (root, "description");
			if (String.IsNullOrEmpty (t) == false)
				this.description = t.Trim ();
			
			t = XmlUtility.GetInnerText (root, "@date");
			if (String.IsNullOrEmpty (t) == false) {
				// ParseExact accepts only this exact pattern and throws FormatException on
				// anything else, such as a value with a time part.
				this.date = DateTime.ParseExact (t, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
			
			t = XmlUtility.GetInnerText (root, "@startDate");
			if (String.IsNullOrEmpty (t) == false) {
				this.startDate = DateTime.ParseExact (t, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
			
			t = XmlUtility.GetInnerText (root, "@endDate");
			if (String.IsNullOrEmpty (t) == false) {
				this.endDate = DateTime.ParseExact (t, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
			
			t = XmlUtility.GetInnerText (root, "@publish");
			if (String.IsNullOrEmpty (t) == false) {
				// Only "1" means published; any other non-empty value, including "true", sets the
				// flag to false.
				this.publish = (t == "1" ? true : false);
			}
		}

		/// <summary>
		/// Crea un elemento XML di tipo "news" a partire dalla istanza
		/// </summary>
		public XmlElement ToXml(XmlDocument doc, bool extendedAttributes)
		{
			System.Xml.XmlElement root = doc.CreateElement("news");
			XmlAttribute attrId = doc.CreateAttribute ("id");
			attrId.Value = id;
			XmlAttribute attrDate = doc.CreateAttribute ("date");
			attrDate.Value = date.ToString ("yyyy-MM-dd");
			root.Attributes.Append (attrId);
			root.Attributes.Append (attrDate);
			
			// The extended attributes are the ones FromXml needs to rebuild the publishing window,
			// so output without them cannot be read back with the same dates.
			if (extendedAttributes) {
				//attributi estesi
				XmlAttribute attrStartDate = doc.CreateAttribute ("startDate");
				attrStartDate.Value = startDate.ToString ("yyyy-MM-dd");
				XmlAttribute attrEndDate = doc.CreateAttribute ("endDate");
				attrEndDate.Value = endDate.ToString ("yyyy-MM-dd");
				XmlAttribute attrPublish = doc.CreateAttribute ("publish");
				attrPublish.Value = (publish ? "1" : "0");
				root.Attributes.Append (attrStartDate);
				root.Attributes.Append (attrEndDate);
				root.Attributes.Append (attrPublish);
			}

			// title (required)
			XmlElement xeTitle = doc.CreateElement ("title");
			xeTitle.InnerText = title.Trim ();

			// description (required)
			XmlElement xeDescription = doc.CreateElement ("description");
			// Assigning InnerXml parses the text, so a description that is not well-formed XML
			// makes this throw XmlException.
			xeDescription.InnerXml = description.Trim ();

			root.AppendChild (xeTitle);
			root.AppendChild (xeDescription);

			return root;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
	/// <summary>
	/// Rappresenta un prodotto/modulo
	/// </summary>
	public class Module
	{
		/// <summary>
		/// Logger for this class; no method in this file writes to it.
		/// </summary>
		private static readonly ILog logger = LogManager.GetLogger (typeof (Module));

		private ApplicationData parent = null;
		private string name;
		private int updateOrder;

		/// <summary>
		/// Keyed by VersionData.GetKey(), so "first" and "latest" follow the string order of those
		/// keys.
		/// </summary>
		private SortedList<string, VersionData> versions;

		/// <summary>
		/// Gets or sets the parent.
		/// </summary>
		/// <value>
		/// The parent.
		/// </value>
		public ApplicationData Parent {
			get {
				return parent;
			}
			set {
				parent = value;
			}
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		/// <summary>
		/// Gets the lowered name.
		/// </summary>
		/// <value>
		/// The lowered name.
		/// </value>
		public string LoweredName {
			get {
				return name.ToLower ();
			}
		}

		/// <summary>
		/// Gets the key name.
		/// </summary>
		/// <value>
		/// The key name.
		/// </value>
		public string KeyName {
			get {
				return NormalizeName (name);
			}
		}

		/// <summary>
		/// Gets or sets the update order.
		/// </summary>
		/// <value>
		/// The update order.
		/// </value>
		public int UpdateOrder {
			get {
				return updateOrder;
			}
			set {
				updateOrder = value;
			}
		}

		/// <summary>
		/// Gets the versions.
		/// </summary>
		/// <value>
		/// The versions.
		/// </value>
		public int Versions {
			// Returns a count, not a collection.
			get {
				return versions.Count;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Module"/> class.
		/// </summary>
		public Module () : this (String.Empty, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Module"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="updateOrder">The update order.</param>
		public Module (string name, int updateOrder)
		{
			this.name = name;
			this.updateOrder = updateOrder;
			this.versions = new SortedList<string, VersionData> ();
		}

		/// <summary>
		/// Adds the version.
		/// </summary>
		/// <param name="v">The v.</param>
		public void AddVersion (VersionData v)
		{
			string key = v.GetKey ();

			// A version whose key is already present is ignored, so the first one added wins.
			if (!this.versions.ContainsKey (key)) {
				this.versions.Add (key, v);
			}
		}

		/// <summary>
		/// Determines whether this instance has version.
		/// </summary>
		/// <param name="v">The v.</param>
		/// <returns>
		///   <c>true</c> if this instance has version; otherwise, <c>false</c>.
		/// </returns>
		public bool HasVersion (VersionData v)
		{
			string key = v.GetKey ();

			return this.versions.ContainsKey (key);
		}

		/// <summary>
		/// Deletes the version.
		/// </summary>
		/// <param name="v">The v.</param>
		public void DeleteVersion (VersionData v)
		{
			string key = v.GetKey ();
			if (this.versions.ContainsKey (key))
				this.versions.Remove (key);
		}

		/// <summary>
		/// Clears the versions.
		/// </summary>
		public void ClearVersions ()
		{
			this.versions.Clear ();
		}

		/// <summary>
		/// Gets the first version.
		/// </summary>
		public VersionData GetFirstVersion ()
		{
			// Throws ArgumentOutOfRangeException when there are no versions.
			string key = this.versions.Keys [0];
			return this.versions [key];
		}

		/// <summary>
		/// Gets the latest version.
		/// </summary>
		public VersionData GetLatestVersion ()
		{
			// Throws ArgumentOutOfRangeException when there are no versions.
			string key = this.versions.Keys [this.versions.Count - 1];
			return this.versions [key];
		}

		/// <summary>
		/// Gets the version.
		/// </summary>
		/// <param name="release">The release.</param>
		public VersionData GetVersion (string release)
		{
			VersionData vd = null;

			foreach (KeyValuePair<string, VersionData> pair in this.versions) {
				// Returns the first match in key order, or null.
				if (pair.Value.ReleaseNumber == release) {
					vd = pair.Value;
					break;
				}
			}

			return vd;
		}

		/// <summary>
		/// Gets the version.
		/// </summary>
		/// <param name="release">The release.</param>
		/// <param name="progressive">The progressive.</param>
		public VersionData GetVersion (string release, string progressive)
		{
			VersionData vd = null;

			foreach (KeyValuePair<string, VersionData> pair in this.versions) {
				if (pair.Value.ReleaseNumber == release && pair.Value.ProgressiveNumber == progressive) {
					vd = pair.Value;
					break;
				}
			}

			return vd;
		}

		/// <summary>
		/// Gets the versions.
		/// </summary>
		public ICollection<VersionData> GetVersions ()
		{
			return this.versions.Values;
		}

		/// <summary>
		/// Gets the newer versions.
		/// </summary>
		/// <param name="release">The release.</param>
		/// <param name="progressiveNumber">The progressive number.</param>
		/// <param name="releaseDate">The release date.</param>
		public ICollection<VersionData> GetNewerVersions (string release, string progressiveNumber, DateTime releaseDate)
		{
			DateTime dt = releaseDate;
			ICollection<VersionData> retVal = new List<VersionData> ();
			foreach (KeyValuePair<string, VersionData> vp in this.versions) {
				// Release numbers are compared as strings, not as numbers. Only visible versions
				// are returned.
				if (vp.Value.ReleaseNumber.CompareTo (release) > 0 && vp.Value.IsVisible) {
					retVal.Add (vp.Value);
				} else if (vp.Value.ReleaseNumber.CompareTo (release) == 0 && vp.Value.IsVisible) {
					// With a known release date, same-release versions dated after it are newer.
					// Without one, the date of the version whose progressive number matches
					// becomes the baseline. Only same-release versions that come after it in key
					// order can then be added.
					if (dt > DateTime.MinValue) {
						if (vp.Value.Date.CompareTo (dt) > 0)
							retVal.Add (vp.Value);
					} else {
						if (vp.Value.ProgressiveNumber.CompareTo (progressiveNumber) == 0)
							dt = vp.Value.Date;
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Gets the newer versions.
		/// </summary>
		/// <param name="im">The im.</param>
		public ICollection<VersionData> GetNewerVersions (InstalledModule im)
		{
			ICollection<VersionData> retVal = new List<VersionData> ();
			long numericRelease = 0;
			// A release that is not numeric or is zero falls back to matching on KeyDescription.
			Int64.TryParse (im.ReleaseNumber, out numericRelease);
			if (numericRelease != 0) {
				retVal = GetNewerVersions (im.ReleaseNumber, im.ProgressiveNumber, im.ReleaseDate);
			} else {
				bool match = false;
				string p = string.Empty;
				DateTime rd = DateTime.MinValue;

				foreach (KeyValuePair<string, VersionData> vp in this.versions) {
					VersionData v = vp.Value;
					if (v.KeyDescription.CompareTo (im.KeyDescription) == 0) {
						if (im.HasReleaseDate) { //l'utente ha la release date
							if (v.Date.CompareTo (im.ReleaseDate) == 0) {
								match = true;
								rd = v.Date;
								p = v.ProgressiveNumber;
							}
						} else if (im.HasProgressiveNumber) { //l'utente ha solo il prog number
							if (v.ProgressiveNumber.CompareTo (im.ProgressiveNumber) == 0) {
								match = true;
								p = v.ProgressiveNumber;
								rd = v.Date;
							}
						} else {
							match = true;
							p = v.ProgressiveNumber;
							rd = v.Date;
						}
					}

					// Once a match sets the baseline, each later version in key order is added if
					// it is visible and newer than the baseline. The date is used when known,
					// otherwise the progressive number.
					if (rd > DateTime.MinValue) {
						if (match)
							if (v.Date.CompareTo (rd) > 0 && v.IsVisible)
								retVal.Add (v);
					} else {
						if (match && v.ProgressiveNumber.CompareTo (p) > 0 && v.IsVisible)
							retVal.Add (v);
					}
				}

				// If no version matched the installed module, every visible version is offered.
				if (!match) {
					foreach (KeyValuePair<string, VersionData> vp in this.versions) {
						VersionData v = vp.Value;
						if (v.IsVisible)
							retVal.Add (v);
					}
				}
			}

			// Keeps the list from the last major version onward. Example: [a, B*, c, D*, e] with *
			// marking major gives dropIndex 3, so the result is [D, e].
			int dropIndex = -1;
			int index = 0;
			foreach (VersionData v in retVal) {
				if (v.IsMajorVersion ()) {
					dropIndex = index;
				}
				++index;
			}

			if (dropIndex > 0) {
				((List<VersionData>) retVal).RemoveRange (0, dropIndex);
			}

			return retVal;
		}

		/// <summary>
		/// Gets the newer versions.
		/// </summary>
		public ICollection<VersionData> GetNewerVersions ()
		{
			ICollection<VersionData> retVal = new List<VersionData> ();
			foreach (KeyValuePair<string, VersionData> vp in this.versions) {
				VersionData v = vp.Value;
				if (v.IsVisible) {
					retVal.Add (v);
				}
			}

			// Same trim as above: only the last major version and what follows it are kept.
			int dropIndex = -1;
			int index = 0;
			foreach (VersionData v in retVal) {
				if (v.IsMajorVersion ()) {
					dropIndex = index;
				}
				++index;
			}

			if (dropIndex > 0) {
				((List<VersionData>) retVal).RemoveRange (0, dropIndex);
			}

			return retVal;
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString ()
		{
			// Throws if Parent is null. FromXml sets Parent when it loads versions and modules.
			return string.Format ("{0} - {1}", Parent.Name, Name);
		}

		/// <summary>
		/// Converts to xml.
		/// </summary>
		/// <param name="doc">The doc.</param>
		public XmlElement ToXml (XmlDocument doc)
		{
			return ToXml (doc, DateTime.MinValue);
		}

		/// <summary>
		/// Converts to xml.
		/// </summary>
		/// <param name="doc">The doc.</param>
		/// <param name="minDate">The min date.</param>
		public XmlElement ToXml (XmlDocument doc, DateTime minDate)
		{
			XmlElement root = doc.CreateElement ("module");
			XmlAttribute attrName = doc.CreateAttribute ("name");
			attrName.Value = Name;
			XmlAttribute attrUP = doc.CreateAttribute ("updateOrder");
			attrUP.Value = UpdateOrder.ToString ();
			root.Attributes.Append (attrName);
			root.Attributes.Append (attrUP);

			XmlElement xev = doc.CreateElement ("versions");
			// The static UpdatesGateway flag selects either the trimmed visible list filtered by
			// minDate, or every version unfiltered.
			if (UpdatesGateway.RetrieveOnlyNewerVersions) {
				ICollection<VersionData> vs = GetNewerVersions ();
				foreach (VersionData v in vs) {
					if (v.Date >= minDate)
						xev.AppendChild (v.ToXml (doc));
				}
			} else {
				foreach (KeyValuePair<string, VersionData> vp in this.versions) {
					VersionData v = vp.Value;
					xev.AppendChild (v.ToXml (doc));
				}
			}

			root.AppendChild (xev);

			return root;
		}

		/// <summary>
		/// Converts to xml.
		/// </summary>
		/// <param name="doc">The doc.</param>
		/// <param name="im">The im.</param>
		/// <param name="minDate">The min date.</param>
		public XmlElement ToXml (XmlDocument doc, InstalledModule im, DateTime minDate)
		{
			XmlElement root = doc.CreateElement ("module");
			XmlAttribute attrName = doc.CreateAttribute ("name");
			attrName.Value = Name;
			XmlAttribute attrUP = doc.CreateAttribute ("updateOrder");
			attrUP.Value = UpdateOrder.ToString ();
			root.Attributes.Append (attrName);
			root.Attributes.Append (attrUP);

			XmlElement xev = doc.CreateElement ("versions");

			// Only versions newer than the installed module are sent, and only those dated on or
			// after minDate.
			ICollection<VersionData> vs = GetNewerVersions (im);
			foreach (VersionData v in vs) {
				if (v.Date >= minDate)
					xev.AppendChild (v.ToXml (doc));
			}

			root.AppendChild (xev);

			return root;
		}

		/// <summary>
		/// Populates the node from the specified xml node.
		/// </summary>
		/// <param name="root">The root.</param>
		public void FromXml (XmlNode root)
		{
			this.name = XmlUtility.GetInnerText (root, "@name");
			// Convert.ToInt32 throws on non-numeric text. A null string gives 0.
			this.updateOrder = Convert.ToInt32 (XmlUtility.GetInnerText (root, "@updateOrder"));

			XmlNodeList nlVersions = root.SelectNodes ("versions/version");
			foreach (XmlNode n in nlVersions) {
				VersionData v = new VersionData ();
				v.FromXml (n);
				// Parent is set before AddVersion so the version is linked to this module.
				v.Parent = this;
				AddVersion (v);
			}
		}

		/// <summary>
		/// Normalizes the name.
		/// </summary>
		/// <param name="name">The name.</param>
		public static string NormalizeName (string name)
		{
			string retVal = string.Empty;

			if (!String.IsNullOrEmpty (name)) {
				// Lower-cases the name, then strips everything outside a-z and 0-9. Example:
				// "Mod-Uno 2" becomes "moduno2". Accented letters are removed as well.
				retVal = Regex.Replace (name.ToLower (), @"[^a-z0-9]", string.Empty);
			}

			return retVal;
		}

		/// <summary>
		/// Extracts the name from description.
		/// </summary>
		/// <param name="description">The description.</param>
		public static string ExtractNameFromDescription (string description)
		{
			string retVal = string.Empty;
			int contIndex = description.Length - 1;

			// Markers are tried in this fixed order, case-sensitively. Example: "Contabilita vers.
			// 3" becomes "Contabilita". Without a marker the description is returned unchanged. A
			// null description throws.
			if (description.IndexOf ("vers.") != -1) {
				contIndex = description.IndexOf ("vers.");
				retVal = description.Substring (0, contIndex).Trim ();
			} else if (description.IndexOf ("Vers.") != -1) {
				contIndex = description.IndexOf ("Vers.");
				retVal = description.Substring (0, contIndex).Trim ();
			} else if (description.IndexOf ("Ver.") != -1) {
				contIndex = description.IndexOf ("Ver.");
				retVal = description.Substring (0, contIndex).Trim ();
			} else if (description.IndexOf ("ver.") != -1) {
				contIndex = description.IndexOf ("ver.");
				retVal = description.Substring (0, contIndex).Trim ();
			} else {
				retVal = description;
			}

			return retVal;
		}
	}
}

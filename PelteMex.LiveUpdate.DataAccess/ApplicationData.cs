using System;
using System.Collections.Generic;
using System.Xml;

using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
	/// <summary>
	/// Classe che rappresenta un'applicazione
	/// </summary>
	public class ApplicationData
	{
		/// <summary>
		/// Logger for this class; no method in this file writes to it.
		/// </summary>
		private static readonly ILog logger = LogManager.GetLogger (typeof(ApplicationData));

		private string name;
		private int updateOrder;

		/// <summary>
		/// La lista dei moduli
		/// </summary>
		private SortedList<string, Module> modules;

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
		/// Gets the name of the key.
		/// </summary>
		/// <value>
		/// The name of the key.
		/// </value>
		public string KeyName {
			get {
				return Module.NormalizeName (name);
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
		/// Initializes a new instance of the <see cref="ApplicationData"/> class.
		/// </summary>
		public ApplicationData () : this (String.Empty, 0)
		{	
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ApplicationData"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		public ApplicationData (string name) : this (name, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ApplicationData"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="updateOrder">The update order.</param>
		public ApplicationData (string name, int updateOrder)
		{
			this.name = name;
			this.updateOrder = updateOrder;
			this.modules = new SortedList<string, Module> ();
		}

		/// <summary>
		/// Adds the module.
		/// </summary>
		/// <param name="m">The m.</param>
		public void AddModule (Module m)
		{
			if (!this.modules.ContainsKey (m.KeyName)) {
				modules.Add (m.KeyName, m);
			}
		}

		/// <summary>
		/// Determines whether this instance has module.
		/// </summary>
		/// <param name="moduleName">Name of the module.</param>
		/// <returns>
		///   <c>true</c> if this instance has module; otherwise, <c>false</c>.
		/// </returns>
		public bool HasModule (string moduleName)
		{
			string key = Module.NormalizeName (moduleName);

			return modules.ContainsKey (key);
		}

		/// <summary>
		/// Gets the module.
		/// </summary>
		/// <param name="moduleName">Name of the module.</param>
		public Module GetModule (string moduleName)
		{
			string key = Module.NormalizeName (moduleName);

			// Throws KeyNotFoundException when the module is absent, so check with HasModule
			// first.
			return modules [key];
		}

		/// <summary>
		/// Gets the modules.
		/// </summary>
		public ICollection<Module> GetModules ()
		{
			return modules.Values;
		}

		/// <summary>
		/// Deletes the module.
		/// </summary>
		/// <param name="m">The m.</param>
		public void DeleteModule (Module m)
		{
			if (this.modules.ContainsKey (m.KeyName))
				modules.Remove (m.KeyName);
		}

		/// <summary>
		/// Clears the modules.
		/// </summary>
		public void ClearModules ()
		{
			this.modules.Clear ();
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString ()
		{
			return Name;
		}



		/// <summary>
		/// Converts to xml.
		/// </summary>
		/// <param name="doc">The doc.</param>
		public XmlElement ToXml (XmlDocument doc)
		{
			XmlElement root = doc.CreateElement ("application");
			XmlAttribute attrName = doc.CreateAttribute ("name");
			attrName.Value = Name;
			XmlAttribute attrUP = doc.CreateAttribute ("updateOrder");
			attrUP.Value = UpdateOrder.ToString ();
			root.Attributes.Append (attrName);
			root.Attributes.Append (attrUP);

			foreach (KeyValuePair<string, Module> vp in this.modules) {
				Module m = vp.Value;
				root.AppendChild (m.ToXml (doc));
			}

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
			XmlElement root = doc.CreateElement ("application");
			XmlAttribute attrName = doc.CreateAttribute ("name");
			attrName.Value = Name;
			XmlAttribute attrUP = doc.CreateAttribute ("updateOrder");
			attrUP.Value = UpdateOrder.ToString ();
			root.Attributes.Append (attrName);
			root.Attributes.Append (attrUP);

			foreach (KeyValuePair<string, Module> vp in modules) {
				Module m = vp.Value;
				
				// Only the module matching the installed module's normalized name is considered.
				if (m.KeyName == im.KeyName) {
					XmlElement xem = m.ToXml (doc, im, minDate);
					int xemVerCount = xem.SelectNodes("//versions/version").Count;
					
					// A module with no versions left after filtering is left out of the element,
					// so an application can come out with no modules at all.
					if (xemVerCount > 0) {
						root.AppendChild (xem);
					}
				}
			}

			return root;
		}

		/// <summary>
		/// Converts to xml.
		/// </summary>
		/// <param name="doc">The doc.</param>
		/// <param name="m">The m.</param>
		/// <param name="minDate">The min date.</param>
		public XmlElement ToXml (XmlDocument doc, Module m, DateTime minDate)
		{
			XmlElement root = doc.CreateElement ("application");
			XmlAttribute attrName = doc.CreateAttribute ("name");
			attrName.Value = Name;
			XmlAttribute attrUP = doc.CreateAttribute ("updateOrder");
			attrUP.Value = UpdateOrder.ToString ();
			root.Attributes.Append (attrName);
			root.Attributes.Append (attrUP);

			XmlElement xem = m.ToXml (doc, minDate);
			int xemVerCount = xem.SelectNodes("//versions/version").Count;
			
			// As above, an empty module is omitted and the application element can be empty.
			if (xemVerCount > 0) {
				root.AppendChild (xem);
			}

			return root;
		}

		/// <summary>
		/// Populates the node from the specified xml node.
		/// </summary>
		/// <param name="root">The xml root.</param>
		public void FromXml (XmlNode root)
		{
			this.name = XmlUtility.GetInnerText (root, "@name");
			// Convert.ToInt32 throws on non-numeric text. A null string gives 0.
			this.updateOrder = Convert.ToInt32 (XmlUtility.GetInnerText (root, "@updateOrder"));

			XmlNodeList nlModules = root.SelectNodes ("module");
			foreach (XmlNode n in nlModules) {
				Module m = new Module ();
				m.FromXml (n);
				// Parent is set so Module.ToString can reach the application name.
				m.Parent = this;
				AddModule (m);
			}
		}
	}
}

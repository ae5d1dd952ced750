/*
 * Pairs an old version identity (application, description, release number, progressive) with a new
 * one. Each side is kept as plain strings and exposed raw, lowercased, or passed through
 * Module.NormalizeName for use in keys. GetKey and GetWildcardKey build lookup strings from the
 * old side only. ToXml and FromXml write and read a versionAlias element with oldVersion and
 * newVersion children that use the same attribute names, so an alias survives a round trip through
 * XML.
 */
using System;
using System.Xml;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class VersionAlias
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(VersionAlias));

        private string oldApplication;
		private string newApplication;
		private string oldDescription;
		private string newDescription;
		private string oldReleaseNumber;
		private string newReleaseNumber;
		private string oldProgressive;
		private string newProgressive;
        		
        #region - Constructors -
        /// <summary>
        /// Starts every field as an empty string, so the Lowered properties can be read without a
        /// null string throwing.
        /// </summary>
        public VersionAlias()
            : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
		{
		}

		/// <summary>
		/// Only the old side is known here; the new side stays empty until it is set or read by
		/// FromXml.
		/// </summary>
		public VersionAlias(string oldApplication, string oldDescription, string oldReleaseNumber, string oldProgressive)
			: this(oldApplication, oldDescription, oldReleaseNumber, oldProgressive, string.Empty, string.Empty, string.Empty, string.Empty)
		{
		}

		public VersionAlias(string oldApplication, string oldDescription, string oldReleaseNumber, string oldProgressive,
			string newApplication, string newDescription, string newReleaseNumber, string newProgressive)
		{
			this.oldApplication = oldApplication;
			this.oldDescription = oldDescription;
			this.oldReleaseNumber = oldReleaseNumber;
			this.oldProgressive = oldProgressive; 
			this.newApplication = newApplication;
			this.newDescription = newDescription;
			this.newReleaseNumber = newReleaseNumber;
			this.newProgressive = newProgressive;
		}
        #endregion

        #region - Properties -
        public string OldApplication
		{
			get { return this.oldApplication; }
		}
        
		public string OldDescription
		{
			get { return this.oldDescription; }
		}

		/// <summary>
		/// ToLower uses the current culture, and a null field passed to a constructor makes this
		/// and the other Lowered getters throw.
		/// </summary>
		public string LoweredOldApplication
		{
			get { return this.oldApplication.ToLower(); }
		}

		public string LoweredOldDescription
		{
			get { return this.oldDescription.ToLower(); }
		}

		/// <summary>
		/// The Key properties run each name through Module.NormalizeName, and GetKey and
		/// GetWildcardKey build on them.
		/// </summary>
		public string KeyOldApplication
		{
			get { return Module.NormalizeName(this.oldApplication); }
		}

		public string KeyOldDescription
		{
			get { return Module.NormalizeName(this.oldDescription); }
		}

		public string NewApplication
		{
			get { return this.newApplication; }
		}

        public string NewDescription
		{
			get { return this.newDescription; }
		}

		public string LoweredNewApplication
		{
			get { return this.newApplication.ToLower(); }
		}

		public string LoweredNewDescription
		{
			get { return this.newDescription.ToLower(); }
		}

		public string KeyNewApplication
		{
			get { return Module.NormalizeName(this.newApplication); }
		}

		public string KeyNewDescription
		{
			get { return Module.NormalizeName(this.newDescription); }
		}

		/// <summary>
		/// Only release number and progressive have setters; application and description change
		/// only through FromXml.
		/// </summary>
		public string OldReleaseNumber
		{
			get { return this.oldReleaseNumber; }
			set { this.oldReleaseNumber = value; }
		}

		public string OldProgressive
		{
			get { return this.oldProgressive; }
			set { this.oldProgressive = value; }
		}

		public string NewReleaseNumber
		{
			get { return this.newReleaseNumber; }
			set { this.newReleaseNumber = value; }
		}

		public string NewProgressive
		{
			get { return this.newProgressive; }
			set { this.newProgressive = value; }
		}

        #endregion

        #region - Methods -
        /// <summary>
        /// The element is created by doc but not attached to it, so the caller must append the
        /// returned versionAlias node itself.
        /// </summary>
        public XmlElement ToXml(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("versionAlias");

            XmlElement oldVersion = doc.CreateElement("oldVersion");

            XmlAttribute attributeOldApplication = doc.CreateAttribute("application");
            XmlAttribute attributeOldDescription = doc.CreateAttribute("description");
            XmlAttribute attributeOldRelease = doc.CreateAttribute("release");
            XmlAttribute attributeOldProgressive = doc.CreateAttribute("progressive");

            attributeOldApplication.Value = this.OldApplication;
            attributeOldDescription.Value = this.OldDescription;
            attributeOldRelease.Value = this.OldReleaseNumber;
            attributeOldProgressive.Value = this.OldProgressive;

            oldVersion.Attributes.Append(attributeOldApplication);
            oldVersion.Attributes.Append(attributeOldDescription);
            oldVersion.Attributes.Append(attributeOldRelease);
            oldVersion.Attributes.Append(attributeOldProgressive);

            XmlElement newVersion = doc.CreateElement("newVersion");

            XmlAttribute attributeNewApplication = doc.CreateAttribute("application");
            XmlAttribute attributeNewDescription = doc.CreateAttribute("description");
            XmlAttribute attributeNewRelease = doc.CreateAttribute("release");
            XmlAttribute attributeNewProgressive = doc.CreateAttribute("progressive");

            attributeNewApplication.Value = this.NewApplication;
            attributeNewDescription.Value = this.NewDescription;
            attributeNewRelease.Value = this.NewReleaseNumber;
            attributeNewProgressive.Value = this.NewProgressive;

            newVersion.Attributes.Append(attributeNewApplication);
            newVersion.Attributes.Append(attributeNewDescription);
            newVersion.Attributes.Append(attributeNewRelease);
            newVersion.Attributes.Append(attributeNewProgressive);
            
            root.AppendChild(oldVersion);
            root.AppendChild(newVersion);
            return root;
        }

        /// <summary>
        /// Overwrites all eight fields from attribute paths relative to root, which should be a
        /// versionAlias element in the shape ToXml writes.
        /// </summary>
        public void FromXml(XmlNode root)
        {
            this.oldApplication = XmlUtility.GetInnerText(root, "oldVersion/@application");
            this.oldDescription = XmlUtility.GetInnerText(root, "oldVersion/@description");
            this.oldReleaseNumber = XmlUtility.GetInnerText(root, "oldVersion/@release");
            this.oldProgressive = XmlUtility.GetInnerText(root, "oldVersion/@progressive");
            this.newApplication= XmlUtility.GetInnerText(root, "newVersion/@application");
            this.newDescription = XmlUtility.GetInnerText(root, "newVersion/@description");
            this.newReleaseNumber = XmlUtility.GetInnerText(root, "newVersion/@release");
            this.newProgressive = XmlUtility.GetInnerText(root, "newVersion/@progressive");
        }

        /// <summary>
        /// Joins normalized old application and description with the raw old release and
        /// progressive. For example, keys "app" and "mod" with release "01020300" and progressive
        /// "5" give "app_mod_01020300_5".
        /// </summary>
        public string GetKey()
		{
			return string.Format("{0}_{1}_{2}_{3}", 
				this.KeyOldApplication, 
				this.KeyOldDescription,
                this.OldReleaseNumber,
                this.OldProgressive);
		}

		/// <summary>
		/// Keeps the same first two parts as GetKey, except that the description first goes through
		/// Module.ExtractNameFromDescription, and fixes the last two parts to the literal "*_*", so
		/// one key stands for every release and progressive of that module.
		/// </summary>
		public string GetWildcardKey()
        {
            return string.Format("{0}_{1}_*_*", this.KeyOldApplication, Module.NormalizeName(Module.ExtractNameFromDescription(this.OldDescription)));
		}

		/// <summary>
		/// Builds a new alias from the eight current values; since strings are immutable, later
		/// setter calls on either object do not affect the other.
		/// </summary>
		public VersionAlias Clone()
		{
			VersionAlias alias = new VersionAlias(this.OldApplication, this.OldDescription, this.OldReleaseNumber, this.OldProgressive, 
				this.NewApplication, this.NewDescription, this.NewReleaseNumber, this.NewProgressive);
			return alias;
		}

		/// <summary>
		/// Shows old and new side on one line, separated by an arrow, for logging.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} {1} (ver. {2}) (progr. {3}) ---> {4} {5} (ver. {6}) (progr. {7})", 
				this.OldApplication,
				this.OldDescription,
				this.OldReleaseNumber,
                this.OldProgressive,
				this.NewApplication,
				this.NewDescription,
				this.NewReleaseNumber,
                this.NewProgressive);
		}
		#endregion
	}
}

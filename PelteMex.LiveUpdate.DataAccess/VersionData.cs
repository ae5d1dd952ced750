/*
 * Holds the data of one released version of a module: its identity (name, description, release
 * number, progressive, date), download URLs with hashes for the update package, its Linux variant
 * and a document, release notes, visibility, a rule for deciding major releases, and the
 * application codes it depends on. A version is built from a VersionInfo or read by FromXml from a
 * version element, and ToXml writes the same element back. Parent links it to a Module whose own
 * Parent supplies the key and update order used in UniqueId and ToString. CompareTo orders
 * versions newest first, and the static helpers compute and check a file's SHA-1 hash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
	public class VersionData : IComparable<VersionData>
	{
		#region - Fields -

        private static readonly ILog logger = LogManager.GetLogger(typeof(VersionData));

        private Module _parent = null;
        private string _name = string.Empty;
        private string _description = string.Empty;
        private string _progressiveNumber = string.Empty;
        private string _releaseNumber = string.Empty;
        private DateTime _date = DateTime.MinValue;        
        private string _updateUrl = string.Empty;
        private string _updateHash = string.Empty;
        private string _updatePath = string.Empty;
        private string _linuxUpdateUrl = string.Empty;
        private string _linuxUpdateHash = string.Empty;
        private string _documentUrl = string.Empty;
        private string _documentHash = string.Empty;
        private string _documentPath = string.Empty;
        private string _releaseNotes = string.Empty;
        private MajorVersion _majorRule = MajorVersion.DefaultRule;
        /// <summary>
        /// Starts null, but each constructor replaces it with an empty list, directly or by
        /// chaining to the six-argument one.
        /// </summary>
        private List<string> _dependencies = null;
        private bool _isVisible = true;

        #endregion

        #region - Constructors -

        public VersionData()
			: this(string.Empty, string.Empty, string.Empty, DateTime.MinValue)
		{
        }

        public VersionData(string description, string progressiveNumber, string releaseNumber, DateTime date)
			: this(description, progressiveNumber, releaseNumber, date, string.Empty, string.Empty)
		{
		}

		public VersionData(string description, string progressiveNumber, string releaseNumber, DateTime date,
			string updateUrl, string documentUrl)
		{
			this._name = string.Empty;
			this._description = description;
			this._progressiveNumber = progressiveNumber;
			this._releaseNumber = releaseNumber;
			this._date = date;
			this._updateUrl = updateUrl;
			this._documentUrl = documentUrl;
			this._updatePath = string.Empty;
			this._documentPath = string.Empty;
            this._releaseNotes = string.Empty;
			this._majorRule = MajorVersion.DefaultRule;
            this._isVisible = true;

            this._dependencies = new List<string>();
		}


        /// <summary>
        /// Copies identity fields from info and leaves every URL, hash, path and note empty.
        /// </summary>
        public VersionData(VersionInfo info)
        {
            this._parent = null;
            this._name = info.Module;
            this._description = info.Description;
            this._progressiveNumber = info.ProgressiveNumber;
            this._releaseNumber = info.Version;
            this._date = info.ReleaseDate;
            this._updateUrl = string.Empty;
            this._documentUrl = string.Empty;
            this._releaseNotes = string.Empty;
            this._updatePath = string.Empty;
            this._documentPath = string.Empty;
            this._majorRule = MajorVersion.DefaultRule;
            this._isVisible = true;

            this._dependencies = new List<string>();

            // Empty pieces between commas are dropped, and AddDependency drops repeats, so
            // "A,,B,A" yields A and B. Pieces are not trimmed, so "A, B" stores " B" with its
            // space.
            string[] tempArray = info.Dependencies.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tempArray.Length; i++)
            {
                this.AddDependency(tempArray[i]);
            }
        }
        #endregion

        #region - Properties -

        /// <summary>
        /// Builds an id from the grandparent module key, name, description, release, progressive
        /// and date as yyyyMMdd, joined by "|". A missing Parent or grandparent leaves the first
        /// part empty, and any formatting error returns an empty string.
        /// </summary>
        public string UniqueId
        {
            get
            {
                string uniqueId = string.Empty;
                try
                {
                    uniqueId = string.Format("{0}|{1}|{2}|{3}|{4}|{5:yyyyMMdd}", this.Parent?.Parent?.KeyName, this.Name, this.Description, this.ReleaseNumber, this.ProgressiveNumber, this.Date);
                }
                catch (Exception) { }

                return uniqueId;
            }
        }

        public Module Parent
        {
            get { return this._parent; }
            set { this._parent = value; }
        }

        public string Name
		{
			get { return this._name; }
			set { this._name = value; }
		}

		public string LoweredName
		{
			get { return this._name.ToLower(); }
		}

		public string KeyName
		{
			get { return Module.NormalizeName(this._name); }
		}

		public string Description
		{
			get { return this._description; }
			set { this._description = value; }
		}

        public string LoweredDescription
		{
			get { return this._description.ToLower(); }
		}		

		public string KeyDescription
		{
			get { return Module.NormalizeName(this._description); }
		}

		public string ProgressiveNumber
		{
			get { return this._progressiveNumber; }
			set { this._progressiveNumber = value; }
		}

		public string ReleaseNumber
		{
			get { return this._releaseNumber; }
			set { this._releaseNumber = value; }
		}

		public DateTime Date
		{
			get { return this._date; }
			set { this._date = value; }
		}

		public string UpdateUrl
		{
			get { return this._updateUrl; }
			set { this._updateUrl = value; }
		}

        public string UpdateHash
        {
            get { return this._updateHash; }
            set { this._updateHash = value; }
        }

        public string LinuxUpdateUrl
        {
            get { return this._linuxUpdateUrl; }
            set { this._linuxUpdateUrl = value; }
        }

        public string LinuxUpdateHash
        {
            get { return this._linuxUpdateHash; }
            set { this._linuxUpdateHash = value; }
        }

        public string UpdatePath
		{
			get { return this._updatePath; }
			set { this._updatePath = value; }
		}

		public string DocumentUrl
		{
			get { return this._documentUrl; }
			set { this._documentUrl = value; }
		}

        public string DocumentHash
        {
            get { return this._documentHash; }
            set { this._documentHash = value; }
        }

        public string DocumentPath
		{
			get { return this._documentPath; }
			set { this._documentPath = value; }
		}

        public string ReleaseNotes
        {
            get { return this._releaseNotes; }
            set { this._releaseNotes = value; }
        }

		public MajorVersion MajorRule
		{
			get { return this._majorRule; }
			set { this._majorRule = value; }
		}

		public int Year
		{
			get { return this._date.Year; }
		}

        public bool IsVisible
        {
            get { return this._isVisible; }
            set { this._isVisible = value; }
        }

        #endregion

        #region - Methods -

        public void AddDependency(string appCode)
        {
            // Ignores empty codes, the "<SEMPRE>" marker and codes already present, so the list
            // never holds duplicates.
            if (appCode.Length > 0 && appCode != "<SEMPRE>" && !this._dependencies.Contains(appCode))
            {
                this._dependencies.Add(appCode);
            }
        }

        public void DeleteDependency(string appCode)
        {
            if (this._dependencies.Contains(appCode))
            {
                this._dependencies.Remove(appCode);
            }
        }

        public void ClearDependencies()
        {
            this._dependencies.Clear();
        }

        public bool HasDependencies()
        {
            return (this._dependencies.Count > 0);
        }

        /// <summary>
        /// Returns a copy, so changing the array does not change the dependencies.
        /// </summary>
        public string[] GetDependencies()
        {
            string[] deps = new string[this._dependencies.Count];
            this._dependencies.CopyTo(deps);
            return deps;
        }

        /// <summary>
        /// The date as eight yyyyMMdd digits followed directly by the progressive number with no
        /// separator; progressive "12" gives those eight digits then "12".
        /// </summary>
        public string GetKey()
        {			
			return string.Format("{0}{1}", this._date.ToString("yyyyMMdd"), this._progressiveNumber);
		}

        /// <summary>
        /// DefaultRule treats a release number ending in "00" as major, except "00000000", so
        /// "01020300" is major and "01020301" is not. True and False force the result, and any
        /// other rule value gives false.
        /// </summary>
        public bool IsMajorVersion()
        {
            bool isMajorVersion = false;

            if (this._majorRule == MajorVersion.DefaultRule)
            {
                if (this._releaseNumber != "00000000")
                    isMajorVersion = this._releaseNumber.EndsWith("00");
            }
            else if (this._majorRule == MajorVersion.True)
            {
                isMajorVersion = true;
            }
            else if (this._majorRule == MajorVersion.False)
            {
                isMajorVersion = false;
            }

            return isMajorVersion;
        }

        /// <summary>
        /// Negating both comparisons sorts newest date first, then higher progressive first.
        /// Progressives are compared as strings, not numbers, so "9" sorts before "10".
        /// </summary>
        public int CompareTo(VersionData v)
        {
                int order = this._date.CompareTo(v.Date) * -1;
                if (order == 0)
                {
                    order = this._progressiveNumber.CompareTo(v.ProgressiveNumber) * -1;
                }

            return order;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The ?. operators leave the order parts empty when Parent or its Parent is null.
            sb.AppendFormat("Update order: {0}.{1}\n", this.Parent?.Parent?.UpdateOrder, this.Parent?.UpdateOrder);
            sb.AppendFormat("Name: {0}\n", this.Name);
            sb.AppendFormat("Description: {0}\n", this.Description);
            sb.AppendFormat("ReleaseNumber: {0}\n", this.ReleaseNumber);
            sb.AppendFormat("ProgressiveNumber: {0}\n", this.ProgressiveNumber);
            sb.AppendFormat("Update Url: {0} ({1})\n", this.UpdateUrl, this.UpdateHash);
            sb.AppendFormat("Linux Update Url: {0} ({1})\n", this.LinuxUpdateUrl, this.LinuxUpdateHash);
            sb.AppendFormat("Document Url: {0} ({1})\n", this.DocumentUrl, this.DocumentHash);
            sb.AppendFormat("ReleaseDate: {0}\n", this.Date.ToString("dd/MM/yyyy"));
            sb.AppendFormat("Major Rule: {0}\n", this.MajorRule);
            sb.AppendFormat("Is Visible: {0}\n", this.IsVisible);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the version element that FromXml reads: identity, rule and visibility as
        /// attributes, text and URLs as child elements, each URL carrying a hash attribute.
        /// UpdatePath, DocumentPath and Parent are not written, so they do not survive a round
        /// trip. The element is not attached to doc.
        /// </summary>
        public XmlElement ToXml(XmlDocument doc)
	    {
            XmlElement root = doc.CreateElement("version");

            XmlAttribute name = doc.CreateAttribute("name");
            name.Value = this.Name;

            XmlAttribute prog = doc.CreateAttribute("progressive");
            prog.Value = this.ProgressiveNumber;

            XmlAttribute rel = doc.CreateAttribute("release");
            rel.Value = this.ReleaseNumber;

            XmlAttribute date = doc.CreateAttribute("date");
            date.Value = this.Date.ToString("yyyy-MM-dd");

            XmlAttribute majorRule = doc.CreateAttribute("majorrule");
            // The rule is stored as its integer value, and FromXml casts it back.
            majorRule.Value = Convert.ToString((int)this.MajorRule);

            XmlAttribute visible = doc.CreateAttribute("visible");
            visible.Value = this.IsVisible ? "1" : "0";

			root.Attributes.Append(name);
			root.Attributes.Append(prog);
			root.Attributes.Append(rel);            
            root.Attributes.Append(date);
            root.Attributes.Append(majorRule);
            root.Attributes.Append(visible);
			
			XmlElement description = doc.CreateElement("description");
            description.InnerText = this.Description;
            root.AppendChild(description);		

            XmlElement releaseNotes = doc.CreateElement("notes");
            releaseNotes.InnerText = this.ReleaseNotes;
            root.AppendChild(releaseNotes);

			XmlElement updateUrl = doc.CreateElement("updateurl");
			updateUrl.InnerText = this.UpdateUrl;
            XmlAttribute updateHash = doc.CreateAttribute("hash");
            updateHash.Value = this.UpdateHash;
            updateUrl.Attributes.Append(updateHash);
            root.AppendChild(updateUrl);

            XmlElement linuxUpdateUrl = doc.CreateElement("lnxupdateurl");
            linuxUpdateUrl.InnerText = this.LinuxUpdateUrl;
            XmlAttribute linuxUpdateHash = doc.CreateAttribute("hash");
            linuxUpdateHash.Value = this.LinuxUpdateHash;
            linuxUpdateUrl.Attributes.Append(linuxUpdateHash);
            root.AppendChild(linuxUpdateUrl);

            XmlElement docUrl = doc.CreateElement("documenturl");
            docUrl.InnerText = this.DocumentUrl;
            XmlAttribute docHash = doc.CreateAttribute("hash");
            docHash.Value = this.DocumentHash;
            docUrl.Attributes.Append(docHash);
            root.AppendChild(docUrl);

            XmlElement deps = doc.CreateElement("dependencies");
            foreach (string appCode in this._dependencies)
            {
                XmlElement dep = doc.CreateElement("dependency");
                XmlAttribute attr = doc.CreateAttribute("name");
                attr.Value = appCode;
                dep.Attributes.Append(attr);
                deps.AppendChild(dep);
            }
            root.AppendChild(deps);

			return root;
        }

	    public void FromXml(XmlNode root)
	    {            
            string tempValue = string.Empty;

            this._name = XmlUtility.GetInnerText(root, "@name");
            this._progressiveNumber = XmlUtility.GetInnerText(root, "@progressive");
            this._releaseNumber = XmlUtility.GetInnerText(root, "@release");
            // Convert.ToDateTime parses with the current culture; text it cannot parse throws
            // FormatException, which is not caught here.
            this._date = Convert.ToDateTime(XmlUtility.GetInnerText(root, "@date"));
            
			tempValue = XmlUtility.GetInnerText(root, "@majorrule");
			// An absent or empty majorrule keeps the current rule, DefaultRule for a new instance.
			if (!string.IsNullOrEmpty(tempValue))
                this._majorRule = (MajorVersion)Convert.ToInt32(tempValue);

            tempValue = XmlUtility.GetInnerText(root, "@visible");
            if (!string.IsNullOrEmpty(tempValue))
                this._isVisible = tempValue == "1" ? true : false;

            this._description = XmlUtility.GetInnerText(root, "description");
            this._releaseNotes = XmlUtility.GetInnerText(root, "notes");
            this._updateUrl = XmlUtility.GetInnerText(root, "updateurl");
            this._updateHash = XmlUtility.GetInnerText(root, "updateurl/@hash");
            this._linuxUpdateUrl = XmlUtility.GetInnerText(root, "lnxupdateurl");
            this._linuxUpdateHash = XmlUtility.GetInnerText(root, "lnxupdateurl/@hash");
            this._documentUrl = XmlUtility.GetInnerText(root, "documenturl");
            this._documentHash = XmlUtility.GetInnerText(root, "documenturl/@hash");

            // Dependencies are added on top of the existing list, so calling FromXml on an
            // instance that already has dependencies merges the two sets.
            XmlNodeList nodeList = root.SelectNodes("dependencies/dependency");
		    foreach (XmlNode item in nodeList)
            {
                tempValue = XmlUtility.GetInnerText(item, "@name");
                this.AddDependency(tempValue);
            }
        }

        /// <summary>
        /// Reads the whole file and returns its SHA-1 as 40 lowercase hex characters without
        /// dashes. A missing or locked file throws to the caller. FileShare.Read lets other readers
        /// open the file at the same time.
        /// </summary>
        public static string GenerateFileHash(string fileName)
        {
            string fileHash = string.Empty;

            SHA1Managed sha = new SHA1Managed();

            using (Stream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] result = sha.ComputeHash(fileStream);
                fileHash = BitConverter.ToString(result).Replace("-", "").ToLower();
            }
            
            return fileHash;
        }

        public static bool CheckFileHash(string fileName, string fileHash)
        {
            bool check = true;

            // An empty expected hash skips the check and returns true without opening the file.
            if (fileHash.Length > 0)
            {
                string tmpHash = GenerateFileHash(fileName);
                // The comparison is exact and case-sensitive, so the expected hash must be
                // lowercase hex to match GenerateFileHash.
                check = (tmpHash == fileHash);
            }
                        
            return check;
        }
        #endregion
    }
}

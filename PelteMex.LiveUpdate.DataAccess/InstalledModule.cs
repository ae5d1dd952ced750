/*
 * Describes one installed module: application, description, release and progressive numbers, an
 * optional release date and module id, and an error code. The constructor derives the name from
 * the description. Lowercased and normalized forms support sorting, keys and matching against a
 * VersionData. Unset text values are empty strings and an unset date is DateTime.MinValue, which
 * the Has properties test.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class InstalledModule : IComparable<InstalledModule>
    {
        static readonly ILog logger = LogManager.GetLogger(typeof(InstalledModule));

        private string application;
        private string name;
        private string description;
        private string releaseNumber;
        private string progressiveNumber;
        private string moduleId;
        private DateTime releaseDate;
        private bool isLinux;
        private int errorCode;
        private DateTime installDate;

        public string Application
        {
            get { return application; }
            set { application = value; }
        }
        /// <summary>
        /// Lowered and Key forms are recomputed on each read and throw if the underlying field is
        /// null.
        /// </summary>
        public string LoweredApplication
        {
            get { return application.ToLower(); }
        }
        public string KeyApplication
        {
            get { return Module.NormalizeName(application); }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string LoweredName
        {
            get { return name.ToLower(); }
        }
        public string KeyName
        {
            get { return Module.NormalizeName(name); }
        }
        /// <summary>
        /// Setting the description later leaves Name unchanged, since the name is derived only in
        /// the constructor.
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public string LoweredDescription
        {
            get { return description.ToLower(); }
        }
        public string KeyDescription
        {
            get { return Module.NormalizeName(description); }
        }
        public string ReleaseNumber
        {
            get { return releaseNumber; }
            set { releaseNumber = value; }
        }
        public string ProgressiveNumber
        {
            get { return progressiveNumber; }
            set { progressiveNumber = value; }
        }
        public DateTime ReleaseDate
        {
            get { return releaseDate; }
            set { releaseDate = value; }
        }
        public string ModuleId
        {
            get { return moduleId; }
            set { moduleId = value; }
        }
        public int ErrorCode
        {
            get { return errorCode; }
            set { errorCode = value; }
        }
        public bool IsLinux
        {
            get { return isLinux; }
            set { isLinux = value; }
        }
        public bool HasProgressiveNumber
        {
            get
            {
                return !String.IsNullOrEmpty(progressiveNumber);
            }
        }
        public bool HasReleaseDate
        {
            get
            {
                // DateTime.MinValue marks a release date that is missing or could not be parsed.
                return (releaseDate > DateTime.MinValue);
            }
        }
        public bool HasModuleId
        {
            get
            {
                return (!String.IsNullOrEmpty(moduleId));
            }
        }
        public DateTime InstallDate
        {
            get { return installDate; }
            set { installDate = value; }
        }

        public InstalledModule()
            : this(String.Empty, String.Empty, String.Empty, String.Empty, 0)
        {
        }
        public InstalledModule(string application, string description, string releaseNumber, int errorCode)
            : this(application, description, releaseNumber, String.Empty, errorCode)
        {
        }
        public InstalledModule(string application, string description, string releaseNumber, string progressiveNumber, int errorCode)
            : this(application, description, releaseNumber, progressiveNumber, String.Empty, String.Empty, errorCode)
        {
        }
        /// <summary>
        /// The release date arrives as text; text that cannot be parsed leaves the date unset
        /// instead of throwing.
        /// </summary>
        public InstalledModule(string application, string description, string releaseNumber, string progressiveNumber, string releaseDate, string moduleId, int errorCode)
        {
            this.application = application;
            this.name = Module.ExtractNameFromDescription(description);
            this.description = description;
            this.releaseNumber = releaseNumber;
            this.progressiveNumber = progressiveNumber;
            this.errorCode = errorCode;
            this.isLinux = false;
            this.releaseDate = DateTime.MinValue;
            this.moduleId = moduleId;
            this.installDate = DateTime.MinValue;
            if (!String.IsNullOrEmpty(releaseDate))
            {
                // Reorders day, month and year into yyyy-MM-dd. The separators are unescaped dots,
                // so any single character matches, covering dd.MM.yyyy, dd/MM/yyyy and dd-MM-yyyy.
                // Text already in yyyy-MM-dd form does not match and is parsed as is; extra text
                // around a date makes the exact parse below fail.
                string fileDate = Regex.Replace(releaseDate, @"(?<day>\d{2}).(?<month>\d{2}).(?<year>\d{4})", "$3-$2-$1");
                // Parsing writes straight into the field, and on failure the field is reset to
                // MinValue.
                if (!DateTime.TryParseExact(fileDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out this.releaseDate))
                {
                    this.releaseDate = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Orders by application and name ignoring case, then by release number, release date and
        /// progressive number. Release and progressive numbers compare as strings, so release "10"
        /// sorts before "9". Throws if a compared field is null, here or on v.
        /// </summary>
        public int CompareTo(InstalledModule v)
        {
            int comparsion = LoweredApplication.CompareTo(v.LoweredApplication);
            if (comparsion == 0)
            {
                comparsion = LoweredName.CompareTo(v.LoweredName);
            }
            if (comparsion == 0)
            {
                comparsion = releaseNumber.CompareTo(v.ReleaseNumber);
            }
            if (comparsion == 0)
            {
                comparsion = releaseDate.CompareTo(v.ReleaseDate);
            }
            if (comparsion == 0)
            {
                comparsion = progressiveNumber.CompareTo(v.ProgressiveNumber);
            }
            return comparsion;
        }
        /// <summary>
        /// Matches a VersionData on the most specific data present: module id with date, then date
        /// alone, then progressive number, then release number. Each of the last three also needs
        /// equal normalized names. A module id without a release date is ignored. version.Parent is
        /// read first in every case, so it must not be null.
        /// </summary>
        public bool Equals(VersionData version)
        {
            bool equals = false;
            string versionKeyName = version.Parent.KeyName;
            if (HasModuleId && HasReleaseDate)
            {
                equals = (ModuleId == version.Name) && (ReleaseDate.Equals(version.Date));
            }
            else if (HasReleaseDate)
            {
                equals = (KeyName == versionKeyName) && (ReleaseDate.Equals(version.Date));
            }
            else if (HasProgressiveNumber)
            {
                equals = (KeyName == versionKeyName) && (ProgressiveNumber == version.ProgressiveNumber);
            }
            else
            {
                equals = (KeyName == versionKeyName) && (ReleaseNumber == version.ReleaseNumber);
            }
            return equals;
        }
        public bool HasKey()
        {
            return !String.IsNullOrEmpty(KeyName);
        }
        /// <summary>
        /// Joins the normalized application and name with an underscore; HasKey checks only the
        /// name part.
        /// </summary>
        public string GetKey()
        {
            return String.Format(
                "{0}_{1}",
                KeyApplication,
                KeyName);
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Application is printed under the label "Code".
            sb.AppendFormat("Code: {0}\r\n", Application);
            sb.AppendFormat("Name: {0}\r\n", Name);
            sb.AppendFormat("Description: {0}\r\n", Description);
            sb.AppendFormat("Version: {0}\r\n", ReleaseNumber);
            sb.AppendFormat("Progressive: {0}\r\n", ProgressiveNumber);
            // In a custom format "/" is the current culture's date separator; an unset date prints
            // as DateTime.MinValue.
            sb.AppendFormat("Date: {0:dd/MM/yyyy}\r\n", ReleaseDate);
            sb.AppendFormat("Error Code: {0}\r\n", ErrorCode);
            return sb.ToString();
        }
    }
}

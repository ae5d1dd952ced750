/*
 * Holds reseller contact details decoded from fixed-width UTF-8 fields and exposes them read-only.
 * Every field starts as an empty string and changes only through ParseFields, which
 * PelteMexSettings calls with its decrypted block; ToString prints the fields one per line.
 */
using System;
using System.Text;

namespace PelteMex.SettingsManager
{
    public class ResellerInfo
    {
        #region Fields

        private String companyName;
        private String address;
        private String city;
        private String province;
        private String zipCode;
        private String vatCode;
        private String webSiteUrl;
        private String companyLogoUrl;

        #endregion

        #region Ctor


        /// <summary>
        /// Default Ctor
        /// </summary>
        public ResellerInfo()
        {
            // Empty defaults mean a file that never decrypts still yields non-null strings from
            // every property.
            this.companyName = String.Empty;
            this.address = String.Empty;
            this.city = String.Empty;
            this.province = String.Empty;
            this.zipCode = String.Empty;
            this.vatCode = String.Empty;
            this.webSiteUrl = String.Empty;
            this.companyLogoUrl = String.Empty;
        }
        #endregion



        #region Properties
        public String CompanyName
        {
            get { return this.companyName; }
        }

        public String Address
        {
            get { return this.address; }
        }

        public String City
        {
            get { return this.city; }
        }

        public String Province
        {
            get { return this.province; }
        }

        public String ZipCode
        {
            get { return this.zipCode; }
        }

        public String VatCode
        {
            get { return this.vatCode; }
        }

        public String WebSiteUrl
        {
            get { return this.webSiteUrl; }
        }

        public String CompanyLogoUrl
        {
            get { return this.companyLogoUrl; }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Reads fixed byte ranges: VAT 0–10, name 11–50, address 51–90, zip 91–95, city 96–125,
        /// province 126–127, website 128–383, logo 384–639, so data must hold at least 640 bytes or
        /// GetString throws. Trim strips the whitespace padding around each value; the field widths
        /// count bytes, not characters.
        /// </summary>
        internal void ParseFields(Byte[] data)
        {
            this.vatCode = Encoding.UTF8.GetString(data, 0, 11).Trim();
            this.companyName = Encoding.UTF8.GetString(data, 11, 40).Trim();
            this.address = Encoding.UTF8.GetString(data, 51, 40).Trim();
            this.zipCode = Encoding.UTF8.GetString(data, 91, 5).Trim();
            this.city = Encoding.UTF8.GetString(data, 96, 30).Trim();
            this.province = Encoding.UTF8.GetString(data, 126, 2).Trim();
            this.webSiteUrl = Encoding.UTF8.GetString(data, 128, 256).Trim();
            this.companyLogoUrl = Encoding.UTF8.GetString(data, 384, 256).Trim();
        }
        #endregion

        /// <summary>
        /// Starts with a blank line and writes each field as "Label: value" on its own line, in
        /// VAT-first order rather than declaration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendFormat("VAT Code: {0}", this.vatCode);
            sb.AppendLine();
            sb.AppendFormat("Company Name: {0}", this.companyName);
            sb.AppendLine();
            sb.AppendFormat("Address: {0}", this.address);
            sb.AppendLine();
            sb.AppendFormat("City: {0}", this.city);
            sb.AppendLine();
            sb.AppendFormat("Province: {0}", this.province);
            sb.AppendLine();
            sb.AppendFormat("ZipCode: {0}", this.zipCode);
            sb.AppendLine();
            sb.AppendFormat("WebSite: {0}", this.webSiteUrl);
            sb.AppendLine();
            sb.AppendFormat("Company Logo: {0}", this.companyLogoUrl);
            sb.AppendLine();
            return sb.ToString();
        }
    }
}

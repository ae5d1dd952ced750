using System;
using System.Reflection;
using System.Windows.Forms;

using PelteMex.SettingsManager;

namespace PelteMex.LiveUpdate.LiveUpdateClient
{
    /// <summary>
    /// Informazioni sul prodotto e sul rivenditore
    /// </summary>
    public partial class AboutBox : Form
    {
        #region Constructor
        /// <summary>
        /// The reseller must not be null, because each of its fields is read directly.
        /// </summary>
        public AboutBox(ResellerInfo reseller)
        {
            InitializeComponent();

            Text = String.Format("Informazioni su {0}", Application.ProductName);
            lblProductName.Text = Application.ProductName;
            lblVersion.Text = String.Format("Versione {0}", Application.ProductVersion);
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            // If the assembly has no AssemblyCopyrightAttribute, the label is left empty.
            lblCopyright.Text = attributes.Length > 0 ? ((AssemblyCopyrightAttribute)attributes[0]).Copyright : String.Empty;

            lblCompanyName.Text = reseller.CompanyName;
            lblAddress.Text = reseller.Address;
            // Trim drops the leading or trailing space left by an empty zip code or province, so
            // an empty zip with city "Roma" and province "RM" gives "Roma RM".
            lblCity.Text = String.Format("{0} {1} {2}", reseller.ZipCode, reseller.City, reseller.Province).Trim();
            // The "P.IVA" label is added only when a VAT code exists, so it never appears bare.
            lblVatCode.Text = String.IsNullOrEmpty(reseller.VatCode) ? String.Empty : String.Format("P.IVA {0}", reseller.VatCode);
            lblWebSite.Text = reseller.WebSiteUrl;
        }
        #endregion
    }
}

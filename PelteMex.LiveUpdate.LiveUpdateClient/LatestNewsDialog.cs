/*
 * Shows the news items of a NewsCollection as read-only text and marks each item as read once the
 * dialog appears. The constructor walks every news element in the collection's XML and writes a
 * "date - title" line plus a description paragraph for each. OnShown walks the same nodes again
 * and passes each id to NewsManager. The title names the reseller when a company name is set, and
 * the bottom label says whether updates are waiting.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using log4net;

using PelteMex.LiveUpdate.DataAccess;
using PelteMex.SettingsManager;

namespace PelteMex.LiveUpdate.LiveUpdateClient
{
    /// <summary>
    /// Mostra le ultime notizie non ancora lette e le segna come lette
    /// </summary>
    public partial class LatestNewsDialog : Form
    {
        #region Import Section
        private static readonly ILog logger = LogManager.GetLogger(typeof(LatestNewsDialog));
        #endregion

        #region Private Members
        /// <summary>
        /// Kept so that OnShown can walk the same XML again to mark items as read.
        /// </summary>
        private NewsCollection latestNews;
        #endregion

        #region Constructor
        public LatestNewsDialog(NewsCollection latestNews, bool updatesAvailable, ResellerInfo reseller)
        {
            InitializeComponent();

            this.latestNews = latestNews;
            Text = Application.ProductName;
            // With an empty company name, the title set in the designer stays as it is.
            if (!String.IsNullOrEmpty(reseller.CompanyName))
            {
                lblTitle.Text = String.Format("Ultime notizie da {0}", reseller.CompanyName);
            }
            lblUpdates.Text = updatesAvailable
                ? "Sono disponibili aggiornamenti: chiudere per procedere con la scelta."
                : "Non sono disponibili aggiornamenti per i moduli installati.";

            StringBuilder sb = new StringBuilder();
            // "//news" matches news elements at any depth in the document, not only direct
            // children.
            foreach (XmlNode newsNode in latestNews.GetXml().SelectNodes("//news"))
            {
                DateTime date;
                string dateText = XmlUtility.GetInnerText(newsNode, "@date");
                // A date in yyyy-MM-dd form is shown as dd/MM/yyyy. If the attribute is missing or
                // in another form, its raw text is shown unchanged.
                if (DateTime.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    dateText = date.ToString("dd/MM/yyyy");
                }
                sb.AppendFormat("{0} - {1}\r\n", dateText, XmlUtility.GetInnerText(newsNode, "title"));
                // The blank line after each description separates one item from the next.
                sb.AppendFormat("{0}\r\n\r\n", XmlUtility.GetInnerText(newsNode, "description"));
            }
            rtxtNews.Text = sb.ToString();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Marking happens here rather than in the constructor, so items count as read only when
        /// the dialog is actually displayed. Building it without showing it marks nothing.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            foreach (XmlNode newsNode in latestNews.GetXml().SelectNodes("//news"))
            {
                // The id is taken from the item's id attribute and passed on unchecked.
                string newsId = XmlUtility.GetInnerText(newsNode, "@id");
                logger.InfoFormat("Notizia {0} letta", newsId);
                NewsManager.MarkAsRead(newsId);
            }
        }
        #endregion
    }
}

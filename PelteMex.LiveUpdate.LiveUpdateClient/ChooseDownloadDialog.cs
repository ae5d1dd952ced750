/*
 * Shows one list row for each available update, giving its application (the parent's parent name),
 * module (the parent name), description and date. Every row starts checked, so confirming without
 * changes selects them all. GetSelectedUpdates then reads the VersionData objects back from the
 * Tag of each row that is still checked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using log4net;

using PelteMex.LiveUpdate.DataAccess;

namespace PelteMex.LiveUpdate.LiveUpdateClient
{
    /// <summary>
    /// Elenca gli aggiornamenti disponibili e lascia scegliere quelli da scaricare e installare
    /// </summary>
    public partial class ChooseDownloadDialog : Form
    {
        #region Import Section
        private static readonly ILog logger = LogManager.GetLogger(typeof(ChooseDownloadDialog));
        #endregion

        #region Constructor
        public ChooseDownloadDialog(List<VersionData> availableUpdates)
        {
            InitializeComponent();

            Text = Application.ProductName;
            foreach (VersionData update in availableUpdates)
            {
                // Both update.Parent and update.Parent.Parent must be set, or building the row
                // fails.
                ListViewItem item = new ListViewItem(update.Parent.Parent.Name);
                item.SubItems.Add(update.Parent.Name);
                item.SubItems.Add(update.Description);
                item.SubItems.Add(update.Date.ToString("dd/MM/yyyy"));
                // The Tag keeps the original object, so the caller gets back the same instances it
                // passed in.
                item.Tag = update;
                item.Checked = true;
                lvwUpdates.Items.Add(item);
            }
            logger.DebugFormat("{0} aggiornamenti proposti", availableUpdates.Count);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the selected updates in row order, or an empty list when nothing is checked.
        /// Call it after the dialog has closed, to learn the user's choice.
        /// </summary>
        public List<VersionData> GetSelectedUpdates()
        {
            List<VersionData> selectedUpdates = new List<VersionData>();
            foreach (ListViewItem item in lvwUpdates.Items)
            {
                if (item.Checked)
                {
                    selectedUpdates.Add((VersionData)item.Tag);
                }
            }
            return selectedUpdates;
        }
        #endregion
    }
}

using Torritix.TrustedDevice.LocalConsole.Common.Panels;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.UXLib;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Panels
{
    /// <summary>
    /// Principal Panel presented by the Plugin
    /// </summary>
    [PluginInfo(Name = "SiemIntegrationPanel", Version = "1.0", Id = PluginId)]
    public class SiemIntegrationPanel : PerformActionPanel
    {
        /// <summary>
        /// Plugin ID
        /// </summary>
        private const string PluginId = "{A920586F-A0E2-40A6-A254-B8E17F65A560}";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Constructor that sets the text that will be displayed in the left nav and on the header panel
        /// </summary>
        [ExcludeFromCodeCoverage]
        public SiemIntegrationPanel()
        {
            // This constructor gives the base panel no activation id or console; the other
            // constructor passes both.
            InitializeComponent();
            HeaderText = Resources.strPanelSiemIntegrationHeader;
            PromptText = Resources.strPanelSiemIntegrationPrompt;
        }

        /// <summary>
        /// Constructor that consumes activation GUID and console.
        /// </summary>
        /// <param name="console">DCF IConsole interface.</param>
        public SiemIntegrationPanel(IConsole console)
            : base(new Guid(PluginId), console)
        {
            // This passes the same PluginId constant that the PluginInfo attribute carries, so the
            // two ids cannot drift apart.
            InitializeComponent();
            HeaderText = Resources.strPanelSiemIntegrationHeader;
            PromptText = Resources.strPanelSiemIntegrationPrompt;
        }

        /// <inheritdoc/>
        protected override string PluginNavText => Resources.strPanelSiemIntegrationLeftNavHeader;

        /// <inheritdoc/>
        protected override int PluginNavPosition => 100;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                // The field is cleared so a repeated Dispose(true) skips it through the null
                // check.
                components = null;
            }

            // The base panel is disposed after this panel's own components.
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void InitializeComponent()
        {
            SuspendLayout();
            Name = nameof(SiemIntegrationPanel);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}

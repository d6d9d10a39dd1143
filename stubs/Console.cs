// Stand-in for the maker's local console framework (panels and the console itself), which cannot be had here.
// A panel shows its header and prompt; its button asks the console to perform the action of the panel's plugin.
using System;
using System.Drawing;
using System.Windows.Forms;
using Torritix.Client.Framework.UXLib;

namespace Torritix.Client.Framework.UXLib
{
    public interface IConsole
    {
        void PerformAction(Guid pluginId);
    }
}

namespace Torritix.TrustedDevice.LocalConsole.Common.Panels
{
    public class PerformActionPanel : UserControl
    {
        private readonly Guid _pluginId;
        private readonly IConsole _console;
        private readonly Label _header = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold) };
        private readonly Label _prompt = new Label { Dock = DockStyle.Top, Height = 60 };

        public PerformActionPanel()
        {
            ActionButton.Click += (sender, e) => _console?.PerformAction(_pluginId);
            Controls.Add(ActionButton);
            Controls.Add(_prompt);
            Controls.Add(_header);
        }

        public PerformActionPanel(Guid pluginId, IConsole console) : this()
        {
            _pluginId = pluginId;
            _console = console;
        }

        public string HeaderText
        {
            get => _header.Text;
            set => _header.Text = value;
        }

        public string PromptText
        {
            get => _prompt.Text;
            set => _prompt.Text = value;
        }

        public Button ActionButton { get; } = new Button { Text = "Run", Dock = DockStyle.Top };

        /// <summary>The panel's entry in the console's navigation, and its place there.</summary>
        public string NavText => PluginNavText;
        public int NavPosition => PluginNavPosition;

        protected virtual string PluginNavText => Name;
        protected virtual int PluginNavPosition => 0;
    }
}

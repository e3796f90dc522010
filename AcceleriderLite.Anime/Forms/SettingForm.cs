/*
 * Dialog for editing the offline-download folder kept under "bili-offline-path" in
 * DefaultConfig.PluginConfigs. The box is filled from the current value when the form is created.
 * Clicking OK, or pressing Enter through AcceptButton, saves the trimmed text.
 */
using System.Drawing;
using System.Windows.Forms;
using AcceleriderLite.Models.Config;

namespace AcceleriderLite.Anime.Forms
{
    public class SettingForm : Form
    {
        private readonly TextBox _path = new TextBox { Width = 260, Text = DefaultConfig.PluginConfigs["bili-offline-path"] };

        public SettingForm()
        {
            Text = "B站资源插件设置";
            ClientSize = new Size(300, 120);
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            panel.Controls.AddRange(new Control[] { new Label { Text = "离线下载目录", AutoSize = true }, _path, ok });
            Controls.Add(panel);
            AcceptButton = ok;
            // The button's DialogResult closes a modal dialog after this handler saves.
            ok.Click += (s, e) => SavePath(_path.Text);
        }

        public void SavePath(string path)
        {
            DefaultConfig.PluginConfigs["bili-offline-path"] = path.Trim();
            // Writes the whole configuration, so the new path persists beyond this session.
            DefaultConfig.Save();
        }
    }
}

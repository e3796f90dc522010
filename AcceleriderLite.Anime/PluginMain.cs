/*
 * Registers the Bilibili plugin. Loading it stores the instance for static access, seeds a default
 * offline path and adds the anime tab; the settings hook opens a modal dialog.
 */
using AcceleriderLite.Anime.Forms;
using AcceleriderLite.Forms;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Plugin;
using System.Windows.Forms;

namespace AcceleriderLite.Anime
{
    public class PluginMain : PluginBase
    {
        public static PluginMain Instance { get; private set; }
        public override string PluginName => "B站资源插件";
        public override string Description => "通过本插件，你可以直接通过B站获取当季新番，搜索/索引历史番剧，并一键添加到离线下载.";

        public override bool HasSetting => true;

        public override void OnLoad()
        {
            // Instance is set before the config default and the tab are added. The
            // 'bili-offline-path' default is written only when the key is absent, so an existing
            // value is kept.
            Instance = this;
            //加载插件配置
            if (!DefaultConfig.PluginConfigs.ContainsKey("bili-offline-path"))
                DefaultConfig.PluginConfigs.Add("bili-offline-path", "/B站");

            MainForm.AppendTab("B站", new AnimeForm());
        }

        public override void OnOpenSetting()
        {
            //打开插件设置
            new SettingForm().ShowDialog();
        }
    }
}

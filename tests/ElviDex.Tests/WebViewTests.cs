extern alias desktop;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[Collection("central")]
public class GameGuideTests
{
    [Fact]
    public void GuideOpensWithThePublishedMaterial()
    {
        var data = Temp.Folder();
        Ui.Run(async () =>
        {
            var store = new GameMaterialStore(data);
            using (var api = new ClientApi()) await store.Refresh(api);
            var material = store.Get("sanguo");
            Assert.NotNull(store.ImageBytes(material.document.coverHash));
            var guide = new GameGuideForm("孙刘联盟", material, store);
            guide.Show();
            var view = Ui.Find<TextBox>(Ui.Find<WebView2>(guide), box => box.Multiline);
            await Ui.Until(() => view.Text.Contains("主播开播后启动游戏"));
        });
    }
}

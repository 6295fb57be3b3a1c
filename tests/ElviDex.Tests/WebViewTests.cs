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
        // A fresh data folder makes the material store start empty, so Refresh has to fetch
        // everything.
        var data = Temp.Folder();
        Ui.Run(async () =>
        {
            var store = new GameMaterialStore(data);
            using (var api = new ClientApi()) await store.Refresh(api);
            var material = store.Get("sanguo");
            // The cover image has to be stored by Refresh, not only the document.
            Assert.NotNull(store.ImageBytes(material.document.coverHash));
            var guide = new GameGuideForm("孙刘联盟", material, store);
            guide.Show();
            // The page content is read from the multiline text box inside the WebView2 control.
            var view = Ui.Find<TextBox>(Ui.Find<WebView2>(guide), box => box.Multiline);
            await Ui.Until(() => view.Text.Contains("主播开播后启动游戏"));
            // The page's style sheet and script are the ones compiled into ElviDex.exe.
            var browser = Ui.Find<WebView2>(guide);
            // The .invalid domain is reserved and never resolves, so these answers can only come
            // from the app.
            browser.CoreWebView2.Navigate("https://game-guides.elvidex.invalid/style.css");
            await Ui.Until(() => view.Text.Contains(".guide-titlebar {"));
            browser.CoreWebView2.Navigate("https://game-guides.elvidex.invalid/app.js");
            await Ui.Until(() => view.Text.Contains("getElementById(\"manual-template\")"));
            // Without a published document the bundled page is shown.
            var bundled = new GameGuideForm("孙刘联盟");
            bundled.Show();
            var bundledView = Ui.Find<TextBox>(Ui.Find<WebView2>(bundled), box => box.Multiline);
            await Ui.Until(() => bundledView.Text.Contains("开播文档尚未发布"));
        });
    }
}

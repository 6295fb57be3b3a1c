/*
 * Shows one game's guide in an embedded WebView2 and serves every page from an in-memory virtual
 * origin instead of the network. On the first Shown event, or on a retry click, Initialize creates
 * the browser environment once, turns off browser features and hooks every request. Requests on
 * the origin get bundled index, style and script assets. When the material has a document, a
 * rendered page replaces the bundled index, and /images/ paths are answered from the material
 * store. Navigation results switch between the browser and a status label with a retry button, and
 * the initializing flag stops overlapping runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElviDex.Foundation {
sealed class GameGuideForm:Form{
 const string Origin = "https://game-guides.elvidex.invalid";
 readonly GameMaterial material;
 readonly GameMaterialStore materials;
 readonly string caption;
 /// <summary>
 /// Set while Initialize is awaiting, so a retry click or a second Shown event cannot start a
 /// parallel setup; the finally block clears it.
 /// </summary>
 bool initializing;
 readonly WebView2 browser = new WebView2{Dock=DockStyle.Fill};
 readonly Label status = new Label{Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter};
 readonly Button retry = new Button{Dock=DockStyle.Bottom,Height=38,Visible=false};

 internal GameGuideForm(string gameName, GameMaterial data = null, GameMaterialStore store = null){
  material = data;
  materials = store;
  // Example: with no document or a blank title, gameName "Foo" gives "Foo · " plus the localized
  // suffix.
  caption = data != null && data.document != null && !string.IsNullOrWhiteSpace(data.document.title) ? data.document.title : gameName + " · " + UiText.T("开播文档");
  Text = UiText.T("开播文档") + " · " + gameName;
  Font = new Font("Microsoft YaHei UI", 10F);
  BackColor = Color.White;
  AutoScaleMode = AutoScaleMode.Dpi;
  Size = new Size(960, 760);
  MinimumSize = new Size(720, 540);
  StartPosition = FormStartPosition.CenterParent;
  Controls.Add(browser);
  Controls.Add(status);
  Controls.Add(retry);
  MainForm.ApplyLanguage(this);
  retry.Text = UiText.T("重试");
  retry.Click += Initialize;
  Shown += Initialize;
 }

 async void Initialize(object sender, EventArgs args){
  // A run already in progress, or a closed form, makes this call do nothing.
  if(initializing || IsDisposed) return;
  initializing = true;
  retry.Visible = false;
  status.Text = UiText.T("正在打开开播文档…");
  status.Visible = true;
  // The status label fills the same area as the browser, so bringing it to the front hides the
  // page until navigation succeeds.
  status.BringToFront();
  EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = null;
  try {
   // CoreWebView2 exists after the first successful setup, so a retry skips setup and only
   // navigates again, and the handlers are added once.
   if(browser.CoreWebView2 == null) {
    var environment = await BrowserRuntime.CreateAsync(Path.Combine(DalriVan.Storage.Root, "guide-webview"));
    // The form can close during the await, and the controls must not be touched after disposal.
    if(IsDisposed) return;
    await browser.EnsureCoreWebView2Async(environment);
    if(IsDisposed) return;
    var core = browser.CoreWebView2;
    core.Settings.IsStatusBarEnabled = false;
    core.Settings.AreDevToolsEnabled = false;
    core.Settings.AreDefaultContextMenusEnabled = false;
    core.Settings.IsPasswordAutosaveEnabled = false;
    core.Settings.IsGeneralAutofillEnabled = false;
    core.Settings.IsWebMessageEnabled = false;
    core.NewWindowRequested += (s,e)=>e.Handled = true;
    core.PermissionRequested += (s,e)=>e.State = CoreWebView2PermissionState.Deny;
    core.DownloadStarting += (s,e)=>e.Cancel = true;
    // Navigation is cancelled for any address outside the origin.
    core.NavigationStarting += (s,e)=>{ if(!Allowed(e.Uri)) e.Cancel = true; };
    // The filter matches every URL and resource type, so even external requests reach the handler
    // below and get a 404.
    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += (s,e)=>{
     string asset = null, type = null;
     // AbsolutePath drops the query, so "/index.html?title=..." still maps to the index asset; any
     // other path leaves asset null.
     if(Allowed(e.Request.Uri)) switch(new Uri(e.Request.Uri).AbsolutePath) {
      case "/index.html": asset = "index.html"; type = "text/html; charset=utf-8"; break;
      case "/style.css": asset = "style.css"; type = "text/css; charset=utf-8"; break;
      case "/app.js": asset = "app.js"; type = "text/javascript; charset=utf-8"; break;
     }
     var stream = asset == null ? null : GameGuideAssets.Open(asset);
     // The rendered document replaces the bundled index, and the bundled stream is disposed first.
     if(asset == "index.html" && material != null && material.document != null) {
      if(stream != null) stream.Dispose();
      stream = new MemoryStream(PublishedGuidePage.Render(material.document, caption));
     }
     if(Allowed(e.Request.Uri) && materials != null) {
      var assetPath = new Uri(e.Request.Uri).AbsolutePath;
      // Substring(8) strips "/images/", which is 8 characters, leaving the hash. ImageBytes
      // rejects malformed or mismatched hashes, and the response then stays 404.
      if(assetPath.StartsWith("/images/", StringComparison.Ordinal)) {
       var image = materials.ImageBytes(assetPath.Substring(8));
       if(image != null) {
        stream = new MemoryStream(image);
        type = "image/png";
       }
      }
     }
     // A null stream becomes a 404 sent as text/plain; no-store keeps each reload from using a
     // cached copy.
     e.Response = environment.CreateWebResourceResponse(stream, stream == null ? 404 : 200, stream == null ? "Not found" : "OK",
      "Content-Type: " + (type ?? "text/plain") + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
    };
    completed = (s,e) => {
     if(IsDisposed) return;
     // Success hides the status label and retry button, and failure shows both.
     status.Visible = !e.IsSuccess;
     retry.Visible = !e.IsSuccess;
     if(!e.IsSuccess) status.Text = UiText.T("开播文档暂时无法打开，请重试。");
    };
    core.NavigationCompleted += completed;
   }
   var address = Origin + "/index.html";
   // Without a document, the bundled page gets the caption through the query, escaped, so "A B"
   // becomes "?title=A%20B".
   if(material == null || material.document == null) address += "?title=" + Uri.EscapeDataString(caption);
   browser.CoreWebView2.Navigate(address);
  } catch(WebView2RuntimeNotFoundException) {
   if(!IsDisposed) {
    status.Text = UiText.T(BrowserRuntime.MissingMessage);
    retry.Visible = true;
   }
  } catch(Exception) {
   if(!IsDisposed) {
    status.Text = UiText.T("开播文档暂时无法打开，请重试。");
    retry.Visible = true;
   }
  } finally { initializing = false; }
 }

 /// <summary>
 /// Accepted only if the address parses as absolute, its scheme, host and port equal Origin
 /// exactly, and it carries no user info.
 /// </summary>
 static bool Allowed(string address){
  Uri uri;
  return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == Origin &&
   uri.UserInfo == "";
 }
}
}

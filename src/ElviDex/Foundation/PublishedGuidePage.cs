using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ElviDex.Foundation {
 /// <summary>
 /// Turns a published document into one complete HTML page as UTF-8 bytes. Every text value is
 /// HTML-encoded, and a Content-Security-Policy limits styles, scripts and images to the page's own
 /// origin. Section titles become numbered nav buttons, and each section body goes into its own
 /// template element with an id matching the button's data-section. The page ends by loading
 /// app.js.
 /// </summary>
 static class PublishedGuidePage {
  /// <summary>
  /// A null value becomes an empty string, so missing titles or text render as nothing.
  /// </summary>
  static string Encode(string value) { return WebUtility.HtmlEncode(value ?? ""); }
  internal static byte[] Render(MaterialDocument doc, string gameName) {
   // A blank document title falls back to gameName.
   var caption=string.IsNullOrWhiteSpace(doc.title)?gameName:doc.title;
   var sections=doc.sections ?? new List<GuideSection>();
   var html=new StringBuilder("<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'self'; script-src 'self'; img-src 'self'; base-uri 'none'; form-action 'none'; connect-src 'none'\"><title>")
    .Append(Encode(caption)).Append("</title><link rel=\"stylesheet\" href=\"style.css\"></head><body><header class=\"guide-titlebar\"><h1>").Append(Encode(caption))
    .Append("</h1><span>开播指南</span></header><main id=\"content-panel\"></main><template id=\"manual-template\"><div class=\"manual-layout\">"
    + "<nav class=\"manual-nav\" aria-label=\"开播文档目录\"><div class=\"manual-nav-title\">开播文档</div>");
   // Ids are zero-based but labels one-based: the first section gets data-section "section-0" and
   // label 1.
   for(int i=0;i<sections.Count;i++) html.Append("<button data-section=\"section-").Append(i).Append("\"><span>").Append(i+1).Append("</span>").Append(Encode(sections[i].title)).Append("</button>");
   html.Append("</nav><article class=\"manual-body\" id=\"manual-body\" tabindex=\"-1\"></article></div></template>");
   for(int i=0;i<sections.Count;i++) {
    var section=sections[i];
    html.Append("<template id=\"section-").Append(i).Append("-template\"><h2>").Append(Encode(section.title)).Append("</h2><div class=\"published-text\">").Append(Encode(section.text)).Append("</div>");
    // The hash is added unencoded only after ValidHash proves it is 64 hex characters, and the
    // /images/ path is served by the guide form.
    if(GameMaterialStore.ValidHash(section.imageHash)) html.Append("<img class=\"published-image\" alt=\"").Append(Encode(section.title)).Append("\" src=\"/images/").Append(section.imageHash).Append("\">");
    html.Append("</template>");
   }
   html.Append("<script src=\"app.js\"></script></body></html>");
   return Encoding.UTF8.GetBytes(html.ToString());
  }
 }
}

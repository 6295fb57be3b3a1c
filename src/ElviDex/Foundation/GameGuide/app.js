// The game guide's script (ElviDex.GameGuide.app.js): puts the manual into the content panel and
// shows one section at a time; the bundled page takes its caption from ?title=.
(function () {
  var title = new URLSearchParams(location.search).get("title");
  var heading = document.querySelector(".guide-titlebar h1");
  if (title && heading) { document.title = title; heading.textContent = title; }
  var manual = document.getElementById("manual-template");
  var panel = document.getElementById("content-panel");
  if (!manual || !panel) return;
  panel.appendChild(manual.content.cloneNode(true));
  var body = document.getElementById("manual-body");
  var buttons = panel.querySelectorAll("button[data-section]");
  function show(button) {
    var section = document.getElementById(button.getAttribute("data-section") + "-template");
    body.textContent = "";
    if (section) body.appendChild(section.content.cloneNode(true));
    for (var i = 0; i < buttons.length; i++) buttons[i].classList.toggle("active", buttons[i] === button);
  }
  for (var i = 0; i < buttons.length; i++) buttons[i].addEventListener("click", function () { show(this); });
  if (buttons.length) show(buttons[0]);
})();

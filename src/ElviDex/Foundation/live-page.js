// Evaluated in the live page by LiveCollector.Observe (ExecuteScriptAsync) on every observe, with
// __TARGET_ID__ replaced by the bound TikTok ID as a JSON string. It evaluates to a plain object
// {state, reason, ownerUid, roomId}: "ACTIVE" with the owner's uid and the room id when the page is
// the target's live room and the page's own JSON data names its room; otherwise "WAITING_PAGE" or
// "WAITING_LIVE" with the reason.
(function (target) {
  var result = { state: "WAITING_PAGE", reason: "PAGE_DATA_MISSING", ownerUid: "", roomId: "" };
  if (location.pathname.replace(/\/+$/, "").toLowerCase() !== "/@" + target.toLowerCase() + "/live") {
    result.reason = "PAGE_NOT_TARGET";
    return result;
  }
  var owner = null;
  function search(value, depth) {
    if (owner || !value || typeof value !== "object" || depth > 12) return;
    if (typeof value.uniqueId === "string" && value.uniqueId.toLowerCase() === target.toLowerCase() && value.id) { owner = value; return; }
    for (var key in value) if (Object.prototype.hasOwnProperty.call(value, key)) search(value[key], depth + 1);
  }
  var scripts = document.querySelectorAll('script[type="application/json"]');
  for (var i = 0; i < scripts.length && !owner; i++) {
    try { search(JSON.parse(scripts[i].textContent), 0); } catch (error) { }
  }
  if (!owner) return result;
  result.ownerUid = String(owner.id);
  var room = owner.roomId || owner.room_id || "";
  if (!room || room === "0") { result.state = "WAITING_LIVE"; result.reason = "NOT_LIVE"; return result; }
  result.state = "ACTIVE";
  result.reason = "";
  result.roomId = String(room);
  return result;
})(__TARGET_ID__);

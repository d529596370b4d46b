// 橙子启动器页面：每页列出该页的操作，按字段填写后发送给宿主（ModernForm），并显示回复、错误与推送事件。
// 字段写法：name 文本，name:n 整数，name:b 开关，name:a 列表（每行一项），name:o JSON 对象；末尾 ? 表示可省略。
(function () {
  "use strict";
  var PAGES = {
    home: ["首页", [
      "startupBegin targetKind targetId", "launchPreflight targetKind startupId? targetId?", "launch startupId", "profileLaunch startupId kind id",
      "startupYield startupId", "startupResume startupId", "startupCancel startupId", "startupStatus", "profileRecover",
      "gameProcesses", "forceCloseGame confirmed:b stamp", "playtimeGet", "playtimeSettings reminderMinutes:n? dismissReminder:b?",
      "versionList", "versionSelect id", "versionChooseImport name", "versionChoosePreserve name", "versionChooseInstall major:n name",
      "versionInstallState", "versionInstallComplete", "versionInstallCancel", "versionOpenSteam",
      "loadingOptions", "loadingSetEnabled confirmed:b enabled:b", "loadingUninstall confirmed:b"]],
    components: ["组件", [
      "componentsAction component operation confirmed:b? roofRemovalAcknowledged:b?", "updatesGet", "javaList", "javaSave stamp hash decision:b",
      "javaComponentsList", "javaComponentsPreview token operation stamp receiptId", "javaComponentsApply previewStamp confirmed:b",
      "javaComponentsRecovery", "javaComponentsRecover stamp confirmed:b", "javaComponentsInspectDownloaded id", "reticleGet", "reticleSave"]],
    shaders: ["光影", ["shadersGet", "shaderSelect stamp id", "importShader", "dlss confirmed:b operation"]],
    settings: ["设置", ["settingsGet", "settingsSave stamp values:o"]],
    memory: ["内存", ["memoryGet", "memorySave stamp value:n"]],
    maintenance: ["维护", [
      "maintenance kind confirmed:b", "buddyPreview", "buddyTakeover stamp confirmed:b steamExitConfirmed:b", "buddyRecover stamp confirmed:b steamExitConfirmed:b",
      "forceTakeoverPreview", "forceTakeoverApply stamp confirmed:b", "forceTakeoverRecovery", "forceTakeoverRecover stamp confirmed:b"]],
    help: ["帮助", ["help", "open target", "openContact", "openOfficial item", "logs", "taskGet", "cancel scope? requestId?",
      "coreUpdateStatus", "coreUpdateCheck", "coreUpdateDownload", "coreUpdateCancel", "coreUpdatePreflight", "coreUpdateApply"]],
    saves: ["存档", [
      "savesList", "saveGet id", "saveSave id stamp mods:a confirmed:b", "saveThumb id", "saveDeletePreview id", "saveDelete id stamp confirmed:b",
      "backupInventory", "backupList id", "backupCreate id label", "backupRestore id backupId confirmed:b", "backupDelete id backupId confirmed:b",
      "backupSettings", "backupSettingsSave retention:n afterExit:b", "backupChooseDirectory retention:n afterExit:b",
      "worldEditRecovery", "worldEditRecover id stamp confirmed:b", "houseCatalogList sourceId",
      "houseTransferPreview sourceId targetId houseId? catalogStamp? minX:n? minY:n? maxX:n? maxY:n? marginChunks:n", "houseTransferApply previewStamp confirmed:b"]],
    servers: ["服务器", [
      "serverList", "serverUpsert stamp id? name host port:n queryPort:n username userPassword serverPassword useSteamRelay:b description",
      "serverDelete id stamp", "serverQuery id", "serverThumb id", "serverHall query requestId?", "serverFavorites", "favoriteImport id confirmed:b",
      "recommendedServers refresh:b? requestId?", "recommendedQuery id", "recommendedAdmin",
      "serverWorkshopGet id", "serverWorkshopImport id stamp text confirmed:b", "serverWorkshopPrepare id stamp confirmed:b", "serverWorkshopStatus", "serverWorkshopCancel jobId"]],
    mods: ["模组", [
      "modCatalog refresh:b?", "modCover token", "modProfiles", "modProfileGet id", "modProfileSave stamp id? name mods:a", "modProfileDelete id stamp",
      "modProfileActivate id stamp confirmed:b", "modSort mods:a", "modAutoSort",
      "playProfiles", "playProfileCapture stamp name targetKind targetId", "playProfileSave stamp id name targetKind targetId mods:a heapGiB:n? shaderId settings:o",
      "playProfileDelete stamp id", "playProfileSelect stamp id", "playProfilePreview stamp id", "playProfileExport stamp id",
      "playProfileApply id previewStamp confirmed:b", "playProfileImport stamp json confirmed:b", "playProfileRecover stamp confirmed:b"]],
    workshop: ["创意工坊", ["steamConnection", "steamSubscriptions", "steamSearch query page:n cursor?", "steamDetails id", "steamDownload id confirmed:b"]],
    diagnostics: ["诊断", ["gameDiagnostics", "logAnalysisStatus", "logAnalysisLocal", "logAnalysisCancel", "logAnalysisImport", "logAnalysisFolder", "logAnalysisExport"]],
    feedback: ["反馈", ["feedbackStatus", "feedbackPreview description gameLog:b launcherLog:b system:b", "feedbackSend token confirmed:b"]]
  };
  var query = new URLSearchParams(location.search);
  var page = PAGES[query.get("page")] ? query.get("page") : "home";
  var preview = query.get("preview") === "1";
  var pending = {}, counter = 0, dirty = false;
  var $ = function (id) { return document.getElementById(id); };

  window.orange = {
    state: { status: null, page: page },
    hasUnsavedDrafts: function () { return dirty; }
  };
  document.body.className = query.get("theme") === "light" ? "light" : "";

  function post(action, payload) {
    return new Promise(function (resolve, reject) {
      var id = "m" + (++counter);
      pending[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage({ id: id, action: action, payload: payload || {}, protocol: 1 });
    });
  }
  function show(value, error) {
    $("result").className = error ? "error" : "";
    $("result").textContent = error ? "错误：" + value : JSON.stringify(value, null, 2);
  }
  function note(text) {
    var li = document.createElement("li"); li.textContent = new Date().toLocaleTimeString() + " " + text;
    $("events").insertBefore(li, $("events").firstChild);
  }
  function run(action, payload) {
    if (preview) { show("预览模式不执行操作。", true); return Promise.resolve(null); }
    return post(action, payload).then(function (value) {
      if (value && value.cancelled) note(action + "：已取消选择"); else show(value);
      if (action === "status") setStatus(value);
      return value;
    }, function (error) { show(error.message + (error.incidentId ? "（事件号 " + error.incidentId + "）" : ""), true); });
  }
  function setStatus(value) {
    window.orange.state.status = value;
    $("game").textContent = value && value.game ? value.game + (value.gameVersion ? " · " + value.gameVersion : "") : "未选择游戏";
    if (value && value.theme) document.body.className = value.theme === "light" ? "light" : "";
  }

  // 宿主 → 页面：回复 {id, ok, value|error} 与推送事件。
  window.chrome.webview.addEventListener("message", function (event) {
    var m = event.data, waiter = pending[m.id];
    if (waiter && "ok" in m) {
      delete pending[m.id];
      if (m.ok) waiter.resolve(m.value); else waiter.reject({ message: m.error, incidentId: m.incidentId });
      return;
    }
    if (m.id === "progress") {
      var bar = $("progress"), p = m.value || {};
      bar.hidden = false; bar.querySelector("span").textContent = p.text || "";
      var meter = bar.querySelector("progress");
      if (p.percent < 0) meter.removeAttribute("value"); else meter.value = p.percent;
      if (p.percent >= 100) setTimeout(function () { bar.hidden = true; }, 1500);
    } else if (m.id === "hallBatch") note("大厅 " + m.value.requestId + "：收到 " + (m.value.servers || []).length + " 个服务器");
    else if (m.id === "networkProgress") note("网络查询 " + m.value.requestId + " #" + m.value.index + "：" + m.value.text);
    else if (m.id === "coreUpdateProgress") note("启动器更新：" + (m.value.message || m.value.state));
    else if (m.id === "serverWorkshopProgress") note("服务器工坊：" + JSON.stringify(m.value));
    else note(m.id + "：" + JSON.stringify(m.value));
  });

  function parseField(spec) {
    var optional = spec.slice(-1) === "?", body = optional ? spec.slice(0, -1) : spec, parts = body.split(":");
    return { name: parts[0], type: parts[1] || "s", optional: optional };
  }
  function input(field) {
    var el;
    if (field.type === "b") { el = document.createElement("input"); el.type = "checkbox"; }
    else if (field.type === "a" || field.type === "o" || field.name === "text" || field.name === "json" || field.name === "description") el = document.createElement("textarea");
    else { el = document.createElement("input"); if (field.type === "n") el.type = "number"; }
    el.name = field.name;
    el.addEventListener("input", function () { dirty = true; });
    return el;
  }
  function read(form, fields) {
    var payload = {};
    fields.forEach(function (field) {
      var el = form.elements[field.name], value;
      if (field.type === "b") { if (field.optional && !el.checked) return; payload[field.name] = el.checked; return; }
      if (el.value === "" && field.optional) return;
      if (field.type === "n") value = parseInt(el.value, 10);
      else if (field.type === "a") value = el.value.split(/\r?\n/).map(function (s) { return s.trim(); }).filter(function (s) { return s; });
      else if (field.type === "o") value = el.value.trim() === "" ? {} : JSON.parse(el.value);
      else value = el.value;
      payload[field.name] = value;
    });
    if ("requestId" in payload || fields.some(function (f) { return f.name === "requestId"; })) payload.requestId = payload.requestId || "r" + Date.now() + "-" + (++counter);
    return payload;
  }
  function render() {
    var nav = $("pages");
    Object.keys(PAGES).forEach(function (key) {
      var a = document.createElement("a"); a.href = "index.html?page=" + key + "&theme=" + encodeURIComponent(query.get("theme") || "");
      a.textContent = PAGES[key][0]; if (key === page) a.className = "active"; nav.appendChild(a);
    });
    PAGES[page][1].forEach(function (spec) {
      var words = spec.split(" "), action = words[0], fields = words.slice(1).map(parseField);
      var form = document.createElement("form"), title = document.createElement("h4");
      title.textContent = action; form.appendChild(title);
      fields.forEach(function (field) {
        var label = document.createElement("label"); label.textContent = field.name + (field.optional ? "（可选）" : "") + " ";
        label.appendChild(input(field)); form.appendChild(label);
      });
      var button = document.createElement("button"); button.type = "submit"; button.textContent = "执行";
      if (action === "javaList") button.setAttribute("data-java-open", "");
      if (action === "saveGet") button.setAttribute("data-save-open", "");
      form.appendChild(button);
      form.addEventListener("submit", function (event) {
        event.preventDefault();
        var payload; try { payload = read(form, fields); } catch (error) { show("字段格式无效：" + error.message, true); return; }
        run(action, payload).then(function () { dirty = false; });
      });
      $("actions").appendChild(form);
    });
    document.querySelectorAll("[data-shell]").forEach(function (button) {
      button.addEventListener("click", function () {
        var action = button.getAttribute("data-shell");
        if (action === "theme") run("theme", { value: document.body.className === "light" ? "dark" : "light" }).then(function (v) { if (v) document.body.className = v.value === "light" ? "light" : ""; });
        else if (action === "chooseGame") run("chooseGame", {}).then(function (v) { if (v && !v.cancelled) setStatus(v); });
        else run(action, {});
      });
    });
  }

  render();
  if (preview) $("preview").hidden = false; else run("status", {});
})();

// The model browser page. Everything it shows comes from the add-in's ScriptHelper, reached as
// window.external; written for the host's embedded browser (ES5).
(function () {
    var host = window.external;
    var HELP_URL = "https://help.invalid/cloud-models";
    var LEARN_MORE_URL = "https://help.invalid/cloud-models/about";
    var PUBLISH_FEATURE = "urn:adsk.skyscraper:fs.feature:c4r.modelbrowser.publish";
    var VERSION_PAGE = 10;
    var strings = {};
    var project = null;
    var publishEnabled = true;

    function $(id) { return document.getElementById(id); }
    function str(key) { return strings[key] || key; }
    function show(id, visible) { $(id).className = visible ? "" : "hidden"; }
    function text(value) { return document.createTextNode(value === null || value === undefined ? "" : String(value)); }

    // Runs a page action; a failure shows its message instead of breaking the page.
    function run(action) {
        return function () {
            $("error").innerHTML = "";
            try { action.apply(this, arguments); } catch (e) { $("error").appendChild(text(e.message || e.description || e)); }
        };
    }

    // Dates come as "/Date(ms)/" from the data contracts and as ISO text from the services.
    function formatDate(value) {
        if (!value) { return ""; }
        var ms = /\/Date\((-?\d+)/.exec(value);
        var date = ms ? new Date(parseInt(ms[1], 10)) : new Date(value);
        return isNaN(date.getTime()) ? value : date.toLocaleString();
    }

    function link(key, action, label) {
        var a = document.createElement("a");
        a.appendChild(text(label !== undefined ? label : str(key)));
        a.onclick = run(action);
        return a;
    }

    function row(cells) {
        var tr = document.createElement("tr");
        for (var i = 0; i < cells.length; i++) {
            var td = document.createElement("td");
            var items = cells[i] instanceof Array ? cells[i] : [cells[i]];
            for (var j = 0; j < items.length; j++) {
                td.appendChild(items[j] && items[j].nodeType ? items[j] : text(items[j]));
            }
            tr.appendChild(td);
        }
        return tr;
    }

    function clear(id) { var element = $(id); while (element.firstChild) { element.removeChild(element.firstChild); } return element; }

    function applyStrings() {
        strings = JSON.parse(host.loadTranslations());
        var labelled = document.querySelectorAll("[data-str]");
        for (var i = 0; i < labelled.length; i++) {
            labelled[i].innerHTML = "";
            labelled[i].appendChild(text(str(labelled[i].getAttribute("data-str"))));
        }
    }

    function showProjects() {
        project = null;
        host.clearPublishedModelStatus();
        show("projectView", false);
        show("projectsView", true);
        var projects = JSON.parse(host.getProjects());
        var list = clear("projects");
        for (var i = 0; i < projects.length; i++) {
            list.appendChild(row([link("", openProject(projects[i]), projects[i].Name), projects[i].Type]));
        }
        var upgrades = JSON.parse(host.getUpgradeProjects());
        var upgradeList = clear("upgradeProjects");
        for (var u = 0; u < upgrades.length; u++) {
            upgradeList.appendChild(row([upgrades[u].Name, link("Upgrade", upgradeProject(upgrades[u].Id))]));
        }
        show("upgradeView", upgrades.length > 0);
    }

    function upgradeProject(id) {
        return function () { host.upgradeProject(id); showProjects(); };
    }

    function openProject(selected) {
        return function () {
            project = selected;
            show("projectsView", false);
            show("projectView", true);
            show("modelView", false);
            clear("projectName").appendChild(text(project.Name));
            host.clearPublishedModelStatus();
            if (project.Type === "A360") {
                host.getAllPublishedStatus(project.Id);
            }
            showModels();
        };
    }

    function openProjectPage() {
        if (project.Type === "ForgeDm") { host.openBim360ProjectLink(project.ProjectUrl); } else { host.openA360ProjectLink(project.ProjectUrl); }
    }

    // In the hub/project mode the project id of the page is packed; the service calls need each
    // model's own project id.
    function showModels() {
        var models = JSON.parse(host.getProjectModelData(project.Id));
        var projectGuid = project.Type === "A360" ? project.Id : (models.length > 0 ? models[0].ProjectId : null);
        var published = {};
        var needing = [];
        if (projectGuid && publishEnabled) {
            var infos = JSON.parse(host.getAllModelsPublishInfo(projectGuid));
            for (var p = 0; p < infos.length; p++) { published[infos[p].ModelGuid] = infos[p]; }
            needing = JSON.parse(host.getModelsNeedingPublish(projectGuid));
        }
        clear("needsPublish").appendChild(text(needing.length > 0 ? str("NeedsPublish") + needing.join(", ") : ""));
        var list = clear("models");
        for (var i = 0; i < models.length; i++) {
            var model = models[i];
            var info = published[model.Id];
            var actions = [link("Details", showModel(model)), link("Versions", showVersions(model, 0))];
            if (model.DeletedTime) {
                actions.push(link("Recover", recoverModel(model)));
            } else {
                actions.push(link("Rename", renameModel(model)), link("Delete", deleteModel(model)), link("Relinquish", relinquish(model)));
                if (publishEnabled) { actions.push(link("Publish", publishModel(model))); }
            }
            var tr = row([model.Name, formatDate(model.LastTimeModified), model.LastUserEdited, (model.Users || []).join(", "),
                info && info.Status === "Published" ? str("Version") + " " + info.Version : str("NotPublished"), actions]);
            if (model.DeletedTime) { tr.className = "deleted"; }
            tr.id = "model-" + model.Id;
            list.appendChild(tr);
        }
    }

    function showModel(model) {
        return function () {
            var details = JSON.parse(host.getModel(model.ProjectId, model.Id, model.Name, model.ModelType || ""));
            show("modelView", true);
            clear("versions");
            show("moreVersions", false);
            clear("modelName").appendChild(text(details.Name));
            clear("modelDetails").appendChild(text(str("Path") + ": " + (details.LogicalPath || "") + ", " + str("Modified") + ": " +
                formatDate(details.LastTimeModified) + (details.DeletedTime ? ", " + str("DeletedBy") + ": " + details.DeletedBy : "")));
        };
    }

    function renameModel(model) {
        return function () {
            var name = window.prompt(str("RenamePrompt"), model.Name);
            if (name) { host.renameModel(model.ProjectId, model.Id, name); showModels(); }
        };
    }

    function deleteModel(model) {
        return function () {
            if (window.confirm(str("DeleteConfirm"))) { host.deleteModel(model.ProjectId, model.Id); showModels(); }
        };
    }

    function recoverModel(model) {
        return function () { host.recoverModel(model.ProjectId, model.Id); showModels(); };
    }

    function relinquish(model) {
        return function () {
            var users = window.prompt(str("RelinquishPrompt"), (model.Users || []).join(","));
            if (users !== null) { host.relinquishElements(model.ProjectId, model.Id, users.replace(/\s+/g, ""), model.ModelType || ""); showModels(); }
        };
    }

    function showVersions(model, offset) {
        return function () {
            var page = JSON.parse(host.getModelVersions(model.ProjectId, model.Id, 1, offset, VERSION_PAGE));
            show("modelView", true);
            clear("modelName").appendChild(text(model.Name));
            clear("modelDetails");
            var list = offset === 0 ? clear("versions") : $("versions");
            for (var i = 0; i < page.Versions.length; i++) {
                var version = page.Versions[i];
                list.appendChild(row([str("Version") + " " + version.Version, formatDate(version.Time), version.User, version.Comment || "",
                    [link("Restore", restoreVersion(model, version.Version)), link("PublishInfo", versionPublishInfo(model, version.Version))]]));
            }
            show("moreVersions", offset + page.Versions.length < page.Total);
            $("moreVersions").onclick = run(showVersions(model, offset + VERSION_PAGE));
        };
    }

    function restoreVersion(model, version) {
        return function () {
            if (window.confirm(str("RestoreConfirm"))) { host.restoreToModelVersion(model.ProjectId, model.Id, version); showVersions(model, 0)(); showModels(); }
        };
    }

    function versionPublishInfo(model, version) {
        return function () { host.getModelVersionPublishInfo(model.ProjectId, model.Id, version); poll(model); };
    }

    function publishModel(model) {
        return function () {
            clear("modelDetails").appendChild(text(model.Name + ": " + str("Publishing")));
            host.publishModelLatestVersion(model.ProjectId, model.Id);
            poll(model);
        };
    }

    // The publish calls run in the background; their result is read once, by the model's id.
    // Leaving the model's project drops the results, so the poll stops there.
    function poll(model, from) {
        from = from || project;
        window.setTimeout(run(function () {
            if (project !== from) { return; }
            var status = host.getPublishModelStatus(model.Id);
            if (status === null || status === undefined) { poll(model, from); return; }
            var info = JSON.parse(status);
            show("modelView", true);
            clear("modelDetails").appendChild(text(model.Name + ", " + str("Version") + " " + info.Version + ": " + info.Status +
                (info.Publisher ? " (" + info.Publisher + ", " + formatDate(info.Time) + ")" : "")));
            if (project) { showModels(); }
        }), 1000);
    }

    function start() {
        applyStrings();
        $("help").onclick = run(function () { host.launchHelp(HELP_URL); });
        $("learnMore").onclick = run(function () { host.OpenLink(LEARN_MORE_URL); });
        $("login").onclick = run(function () { host.requestLogin(); start(); });
        $("back").onclick = run(showProjects);
        $("projectLink").onclick = run(openProjectPage);
        var access = host.checkAccess();
        show("noAccess", !access);
        show("projectsView", access);
        show("login", !access);
        if (access) {
            publishEnabled = host.checkFeatureFlag(PUBLISH_FEATURE, true);
            showProjects();
        }
    }

    window.onload = run(start);
})();

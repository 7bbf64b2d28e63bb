// Plain stand-in of IdentityManager2's admin script, written for this project.
var idm = {
    messages: { created: "Create Success", roleDeleted: "Role Deleted", userDeleted: "User Deleted" },
    // URLs are relative to the page; a string body is sent as text, anything else as JSON.
    api: function (method, path, body) {
        var text = typeof body === "string";
        return fetch("api" + path, { method: method, body: text || body === undefined ? body : JSON.stringify(body),
            headers: { "Content-Type": text ? "text/plain" : "application/json" } })
            .then(function (r) { return r.status === 204 ? null : r.json(); });
    }
};
// identity manager settings
fetch("assets/Templates.navbar.html").then(function (r) { return r.text(); })
    .then(function (t) { document.getElementById("app").innerHTML = t; });

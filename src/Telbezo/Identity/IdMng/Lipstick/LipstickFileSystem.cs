/*
 * Wraps another file provider and serves most paths from it unchanged, while rewriting a fixed set
 * of template and script paths. Two paths are served entirely from the embedded Lipstick assets.
 * Other listed paths are read from the master provider and wrapped in chains of LipstickFileInfo
 * (snippet injection) and LipstickTranslatedFileInfo (literal string replacement). Each layer
 * reads the previous layer's output, so the order of the layers decides which text each step sees.
 * The chain is rebuilt on every GetFileInfo call, and directory listings and change tokens are not
 * rewritten.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace Telbezo.Identity.IdMng.Lipstick
{
    public class LipstickFileSystem : IFileProvider
    {
        /// <summary>
        /// Endpoint substituted for the {idSrvApiUrl} placeholder in the scripts bundle.
        /// </summary>
        private readonly string _idSrv;
        private readonly IFileProvider _master;

        public LipstickFileSystem(IFileProvider master, string idSrv)
        {
            _master = master;
            _idSrv = idSrv;
        }

        public IDirectoryContents GetDirectoryContents(string subpath)
        {
            return _master.GetDirectoryContents(subpath);
        }

        public IFileInfo GetFileInfo(string subpath)
        {
            IFileInfo result = null;

            // These two paths bypass the master provider, so only the embedded Lipstick copy is
            // ever served for them.
            if (subpath.Equals("/Templates.users.view.html") || subpath.Equals("/Templates.token.view.html"))
            {
                var lipstickProvider = new EmbeddedFileProvider(typeof(LipstickFileInfo).Assembly, "Telbezo.Identity.IdMng.Lipstick.Assets");
                return lipstickProvider.GetFileInfo(subpath);
            }
            else
            {
                // Files the master lacks are returned unwrapped so callers still see them as not
                // existing. The wrappers would report Exists as true and try to read the source.
                result = _master.GetFileInfo(subpath);
                if (result == null || !result.Exists)
                {
                    return result;
                }
                else if (subpath.Equals("/Templates.users.edit.html"))
                {
                    // All three snippets are injected before translation, so the vocabulary below
                    // also rewrites text that came from the snippets.
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/Templates.users.edit.1.html", "/Templates.users.edit.2.html", "/Templates.users.edit.3.html"
                    });

                    // An empty replacement deletes the matched text, so this removes the "Edit
                    // User" heading text.
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string> { { "Edit User", "" }

                        , {">add", ">hinzuf&uuml;gen"}
                        , {"Are you sure you want to delete user", "Soll diese Person wirklich gel&ouml;scht werden?"}
                        , {">Delete User<", ">Person l&ouml;schen<"}
                        , {">delete<", ">l&ouml;schen<"}
                    });
                }
                else if (subpath.Equals("/Templates.users.list.html"))
                {
                    // Injection again precedes translation, so text added by the list snippets is
                    // translated too.
                    result = new LipstickFileInfo(result, new[] { "/Templates.users.list.1.html", "/Templates.users.list.2.html" });

                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        { " found", " gefunden" }
                        , {"Searching...", "am suchen..."}
                        , {"Users", "Personen"}
                        , {">Search", ">Suchen"}
                        , {">Subject", ">ID"}
                        , {">edit", ">&auml;ndern"}
                    });
                }
                else if (subpath.Equals("/Templates.home.html"))
                {
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/Templates.home.1.html"
                    });
                }
                else if (subpath.Equals("/Templates.footer.html"))
                {
                    // Uses a Lipstick snippet with the same name as the master file. Its marker
                    // decides where its body lands in the original footer.
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/Templates.footer.html"
                    });
                }
                else if (subpath.Equals("/Scripts.Bundle.js"))
                {
                    // The transform runs after this layer's snippet is injected. It therefore
                    // replaces {idSrvApiUrl} both in the master bundle and in the injected
                    // snippet.
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/ttIdmUsers.txt"
                    }, (string text) => text.Replace("{idSrvApiUrl}", _idSrv));

                    // Kept as a separate layer, so the earlier transform never sees these
                    // snippets; any {idSrvApiUrl} in them stays as written.
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/ttIdmUsers2.txt", "/ttIdmUsers3.txt", "/ttIdmUsers4.txt", "/ttIdmUsers6.txt", "/ttIdmUsers7.txt"
                    });

                    // Only this layer's text gets {U2FTokenDepot} replaced, after ttIdmUsers5 has
                    // been injected.
                    result = new LipstickFileInfo(result, new[]
                    {
                        "/ttIdmUsers5.txt"
                    }, (string text) => text.Replace("{U2FTokenDepot}", "U2FTokenDepot"));

                    // Translation runs before the ttIdm0–2 snippets are added, so their text is
                    // served untranslated.
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {"Create Success", "Die Daten wurden erfolgreich angelegt."}
                        , {"Role Deleted", "Der Mandant wurde gelöscht."}
                        , {"User Deleted", "Die Person wurde gelöscht."}
                    });

                    result = new LipstickFileInfo(result, new[]
                    {
                        "/ttIdm0.txt", "/ttIdm1.txt", "/ttIdm2.txt"
                    });
                }
                else if (subpath.Equals("/Templates.navbar.html"))
                {
                    // The navbar is only translated, with no snippets injected.
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {"All Users", "Alle Personen" }
                        , {"New User", "Neue Person" }
                        , {"New Role", "Neuer Mandant" }
                        , {"All Roles", "Alle Mandanten" }
                        , {"IdentityManager 2", "Telbezo.Identity" }
                    });
                }
                else if (subpath.Equals("/Templates.users.new.html"))
                {
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {" is required", " notwendig" }
                        , {"Create New User", "Neue Person anlegen" }
                        , {">Create<", ">Jetzt anlegen<" }
                        , {">Edit User", ">Person &auml;ndern:" }
                    });
                }
                else if (subpath.Equals("/Templates.modal.html"))
                {
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {">Yes<", ">Ja<" }
                        , {">No<", ">Nein<" }
                    });
                }
                else if (subpath.Equals("/Templates.roles.list.html"))
                {
                    // Besides translating, the two empty-valued entries delete the Subject header
                    // cell and its data cell, which removes that column from the roles table.
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {"Roles", "Mandanten" }
                        , {"Searching...", "am suchen..." }
                        , {">edit", ">&auml;ndern" }
                        , {">Search", ">Suchen" }
                        , { " found", " gefunden" }
                        , {">Description", ">Deployment" }
                        , {"<th>Subject</th>", "" }
                        , {"<td>{{role.data.subject}}</td>", "" }
                    });
                }
                else if (subpath.Equals("/Templates.roles.edit.html"))
                {
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {"Edit Role", ""}
                        , {"Are you sure you want to delete role", "Soll dieser Mandant wirklich gel&ouml;scht werden?" }
                        , {">Delete role", ">Mandant l&ouml;schen" }
                    });
                }
                else if (subpath.Equals("/Templates.roles.new.html"))
                {
                    result = new LipstickTranslatedFileInfo(result, new Dictionary<string, string>
                    {
                        {"Create New Role", "Neuen Mandenten anlegen" }
                        , {">Create", ">anlegen" }
                        , {"Edit Role", "Mandant &auml;ndern" }
                    });
                }
            }

            // Paths not listed above return the master file unchanged.
            return result;
        }

        public IChangeToken Watch(string filter)
        {
            // Never signals a change, so consumers that cache files are not told when the master's
            // content changes.
            return NullChangeToken.Singleton;
        }
    }
}

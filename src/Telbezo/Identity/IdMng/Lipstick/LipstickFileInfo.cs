/*
 * Reads a source file's text, then for each named snippet in the embedded Lipstick assets, parses
 * the snippet's leading HTML comment marker and edits the text where the marker's pattern matches.
 * Snippets are applied in the listed order, so each one sees the edits made by those before it.
 * The optional transform runs once on the final text. The result is kept in memory, and it is
 * served as UTF-8 with a byte length computed to match.
 */
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace Telbezo.Identity.IdMng.Lipstick
{
    public class LipstickFileInfo : IFileInfo
    {
        private string Text { get; set; }

        public DateTimeOffset LastModified { get; set; } = System.DateTime.Today;
        public bool IsDirectory { get; set; }
        public bool Exists => true;
        public long Length { get; set; }
        public string Name { get; set; }
        public string PhysicalPath { get; set; }
        public LipstickFileInfo(IFileInfo master, IEnumerable<string> replaces, Func<string, string> transformText = null)
        {
            using (var sr = new StreamReader(master.CreateReadStream(), Encoding.UTF8))
            {
                this.Text = sr.ReadToEnd();

            } 
            
            var lipEmbProv = new EmbeddedFileProvider(typeof(LipstickFileInfo).Assembly, "Telbezo.Identity.IdMng.Lipstick.Assets");

            // A marker such as "<!-- lipstick-after:</h1> -->" yields pos "after" and find
            // "</h1>". The lazy capture plus \s* keeps trailing whitespace out of the pattern. The
            // captured text is later compiled as a regex, so metacharacters in it are interpreted.
            var markerRegex = new Regex(@"<!--\s*lipstick-(?<pos>\w+):(?<find>(.|\s)*?)\s*-->\s*");

            foreach (var snippetName in replaces)
            {
                var snippet = lipEmbProv.GetFileInfo(snippetName);

                // Snippet names not found among the assets are skipped without error.
                if (snippet != null && snippet.Exists)
                {
                    string snippetText;

                    using (var sr = new StreamReader(snippet.CreateReadStream(), Encoding.UTF8)) 
                    { 
                        snippetText = sr.ReadToEnd(); 
                    }

                    var marker = markerRegex.Match(snippetText);
                    if (marker.Success)
                    {
                        var pos = marker.Groups["pos"].Value;

                       var findRegex = new Regex(marker.Groups["find"].Value);
                        var found = findRegex.Match(Text);
                        if (found.Success)
                        {
                            // The insertion body is everything in the snippet after the marker,
                            // with its ends trimmed.
                            var repl = snippetText.Substring(marker.Index+marker.Length).Trim();
                            switch (pos)
                            {
                                // Replaces every match, not only the first, and "$" sequences in
                                // the body act as Regex substitutions.
                                case "replace": this.Text = findRegex.Replace(Text, repl); break;
                                // Inserts only at the first match, with a newline on each side of
                                // the body.
                                case "before": this.Text = Text.Substring(0, found.Index) + Environment.NewLine+repl + Environment.NewLine+ Text.Substring(found.Index); break;
                                case "after": this.Text = Text.Substring(0, found.Index+found.Length) + Environment.NewLine + repl + Environment.NewLine + Text.Substring(found.Index + found.Length); break;
                                // An unrecognised pos leaves the text unchanged.
                                default: break;
                            }
                        }
                    }
                }
            }

            if (transformText != null)
            {
                Text = transformText(Text);
            }

            // Counted in bytes to match CreateReadStream, so "ä" adds 2 to Length, not 1.
            this.Length = Encoding.UTF8.GetByteCount(this.Text);
            this.Name = master.Name;
            this.PhysicalPath = master.PhysicalPath;
        }

        public Stream CreateReadStream()
        {
            var bytes = Encoding.UTF8.GetBytes(Text);
            return new MemoryStream(bytes);
        }
    }
}

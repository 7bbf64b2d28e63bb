/*
 * Reads a source file's full text and applies each vocabulary pair as a literal, case-sensitive
 * string replacement, in the dictionary's enumeration order. The result is kept in memory and
 * served as UTF-8, with Length set to the matching byte count. Exists is always true, whatever the
 * source reports.
 */
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telbezo.Identity.IdMng.Lipstick
{
    public class LipstickTranslatedFileInfo : IFileInfo
    {
        private string Text { get; set; }

        public DateTimeOffset LastModified { get; set; } = System.DateTime.Today;
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        public string Name { get; set; }
        public string PhysicalPath { get; set; }
        public bool Exists => true;

        public LipstickTranslatedFileInfo(IFileInfo master, Dictionary<string,string> vocabulary)
        {
            using (var sr = new StreamReader(master.CreateReadStream(), Encoding.UTF8))
            {
                this.Text = sr.ReadToEnd();
            }

            foreach (var item in vocabulary)
            {
                // Each pair works on the output of the previous ones, so a later key can match
                // text inserted by an earlier value. An empty value deletes the key's occurrences,
                // while an empty key makes string.Replace throw.
                this.Text = this.Text.Replace(item.Key, item.Value);
            }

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

/*
 * Helpers for renaming episode video files and recording the changes. Parse reads season and
 * episode numbers from a filename. Target turns them, with a title, year and resolution, into a
 * dotted lowercase name built by Slug. Run finds a tool with Tool, quotes its arguments with Quote
 * and returns its output, which Resolution and ClearTitles use to read video size and strip
 * titles. Save writes a Journal of Change records by replacing the previous file in one step.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace NexusRename
{
    public class Change { public string Source; public string Destination; public string Backup; public string Stage; public string Hash; public bool Undone; }
    public class Journal { public string Version = "0.2.3"; public string Root; public List<Change> Changes = new List<Change>(); }
    public class EpisodeRef { public string Query; public int Season; public List<int> Episodes = new List<int>(); }
    /// <summary>
    /// PlayPath falls back to Source until Result stores a non-null path. Result also clears
    /// Selected, so a finished plan is no longer picked.
    /// </summary>
    public class Plan { public string Source; public string Destination; public string Status; public string Outcome; public long Length; public long Modified; public bool Selected; string current; public string PlayPath { get { return current ?? Source; } } public void Result(string outcome, string message, string path) { Outcome = outcome; Status = message; current = path; Selected = false; } }
    public static class Core
    {
        /// <summary>
        /// The serializer's default length limit would reject large journals or large mkvmerge
        /// output.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        /// <summary>
        /// Example: "Café: Part 2!" loses its accent after decomposition and is lowercased. Each
        /// run of other characters becomes one dot and the outer dots are trimmed, giving
        /// "cafe.part.2". Text made only of punctuation throws.
        /// </summary>
        public static string Slug(string text)
        {
            var value = text.Normalize(NormalizationForm.FormD); var result = new StringBuilder();
            foreach (var character in value) if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark) result.Append(character);
            string slug = Regex.Replace(result.ToString().ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", ".").Trim('.');
            if (slug.Length == 0) throw new Exception("Show name has no usable characters.");
            return slug;
        }
        public static EpisodeRef Parse(string name)
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            // The first pattern reads forms like "S02E03" or "s2.e03E04", and the second reads
            // "2x03x04". Episodes need exactly two digits with no digit after them, so "S01E100"
            // matches neither pattern.
            var patterns = new[] { @"(?i)(?:^|[ ._\-])s(?<s>\d{1,2})[ ._\-]*e(?<e>\d{2})(?<more>(?:[ ._]*e\d{2})*)(?!\d)", @"(?i)(?:^|[ ._\-])(?<s>\d{1,2})x(?<e>\d{2})(?<more>(?:x\d{2})*)(?!\d)" };
            Match match = null; foreach (var expression in patterns) { match = Regex.Match(stem, expression); if (match.Success) break; }
            if (match == null || !match.Success) return null;
            string after = stem.Substring(match.Index + match.Length);
            // Numbering that continues in a form these patterns don't capture gives null rather
            // than a partial episode list. Examples are a range like "S01E01-E02" or "S01E01-02"
            // and a second SxxEyy. A title after a dash, such as "S01E01 - Epilogue" or
            // "S01E01 - 1984", is not numbering.
            if (Regex.IsMatch(after, @"(?i)^\s*(?:-\s*(?:e\d|\d{1,2}(?![a-z\d]))|e\d|x\d|[ ._]s\d{1,2}e\d)")) return null;
            // Example: "Show.Name.S02E03E04.mkv" matches at the dot before "S". That gives Query
            // "Show Name", Season 2 and Episodes 3 then 4. A name that starts with the code, like
            // "S01E02.mkv", gives an empty Query.
            var result = new EpisodeRef { Query = Regex.Replace(stem.Substring(0, match.Index), "[._]+", " ").Trim(' ', '-'), Season = int.Parse(match.Groups["s"].Value) };
            result.Episodes.Add(int.Parse(match.Groups["e"].Value));
            foreach (Match extra in Regex.Matches(match.Groups["more"].Value, @"\d{2}")) result.Episodes.Add(int.Parse(extra.Value));
            // A repeated number such as "S01E03E03" gives null.
            if (result.Episodes.Distinct().Count() != result.Episodes.Count) return null;
            return result;
        }
        public static string Target(string show, EpisodeRef episode, string episodeTitle, string year, string resolution)
        {
            // A null year counts as empty, so anything but exactly four digits throws, as does a
            // blank title. Resolution is used as given.
            if (!Regex.IsMatch(year ?? string.Empty, @"^\d{4}$")) throw new Exception("Missing year: review this file.");
            if (string.IsNullOrWhiteSpace(episodeTitle)) throw new Exception("Missing episode title: review this file.");
            // Example: "Show Name", season 2, episodes 3 and 4, "Pilot", 2005, "1080p" give
            // "show.name.s02e03e04.pilot.2005.1080p.pelvotra.mkv".
            return Slug(show) + ".s" + episode.Season.ToString("00") + string.Concat(episode.Episodes.Select(x => "e" + x.ToString("00"))) + "." + Slug(episodeTitle) + "." + year + "." + resolution + ".pelvotra.mkv";
        }
        /// <summary>
        /// Example: "a.mkv" becomes "a.mkv.backup-" plus six hex digits of a new GUID. The suffix
        /// adds 14 characters, so originals longer than 241 characters throw.
        /// </summary>
        public static string BackupFileName(string source)
        {
            string original = Path.GetFileName(source);
            if (string.IsNullOrEmpty(original)) throw new Exception("Original filename is missing.");
            string backup = original + ".backup-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            if (backup.Length > 255) throw new Exception("Original filename is too long to append the backup suffix. Shorten the filename before scanning.");
            return backup;
        }
        /// <summary>
        /// 255 is the per-name limit and 259 the classic full-path limit. A relative path is
        /// measured after resolving it against the current directory.
        /// </summary>
        public static void CheckFilePath(string path)
        {
            if (Path.GetFileName(path).Length > 255 || Path.GetFullPath(path).Length > 259)
                throw new Exception("File path is too long for this Windows build. Choose a shorter parent folder.");
        }
        public static string Tool(string name)
        {
            // Search order is the Tools folder beside the application, then the tool's folder
            // under Program Files, then each PATH entry. PATH entries that make Path.Combine throw
            // are skipped.
            var candidates = new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", name + ".exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MKVToolNix", name + ".exe") };
            foreach (var candidate in candidates) if (File.Exists(candidate)) return candidate;
            foreach (string part in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';')) try { string candidate = Path.Combine(part.Trim('"'), name + ".exe"); if (File.Exists(candidate)) return candidate; } catch {}
            throw new Exception("MKVToolNix is needed. Install its Windows version, or put its complete portable files in the Tools folder. Missing: " + name);
        }
        /// <summary>
        /// Follows the Windows command-line parsing rules. Backslashes are doubled only before a
        /// quote or the closing quote, and an embedded quote gets one more escaping backslash.
        /// Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string Quote(string arg)
        {
            var result = new StringBuilder("\""); int slashes = 0;
            foreach (char character in arg)
                if (character == '\\') slashes++;
                else { if (character == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); } else { result.Append('\\', slashes); result.Append(character); } slashes = 0; }
            result.Append('\\', slashes * 2); result.Append('"'); return result.ToString();
        }
        public static string Run(string tool, params string[] args)
        {
            var start = new ProcessStartInfo(Tool(tool), string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            using (var process = Process.Start(start))
            {
                // Both streams are read before waiting, so a tool that fills one pipe cannot stall
                // while the other goes unread.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // After five minutes the tool is killed and awaited, and then the call throws.
                if (!process.WaitForExit(300000)) { process.Kill(); process.WaitForExit(); throw new Exception(tool + " timed out."); }
                Task.WaitAll(output, error);
                if (process.ExitCode != 0) throw new Exception(tool + ": " + output.Result + " " + error.Result);
                return output.Result.TrimStart('\uFEFF');
            }
        }
        public static string Resolution(string file)
        {
            // mkvmerge -J prints the file's identification as JSON. Only the first video track in
            // its tracks list decides the result.
            var json = (Dictionary<string, object>)Json().DeserializeObject(Run("mkvmerge", "-J", file));
            foreach (var rawTrack in (object[])json["tracks"])
            {
                var track = (Dictionary<string, object>)rawTrack;
                if ((string)track["type"] != "video") continue;
                var properties = (Dictionary<string, object>)track["properties"];
                string[] dimensions = Convert.ToString(properties["pixel_dimensions"]).Split('x'); int width = int.Parse(dimensions[0]), height = int.Parse(dimensions[1]);
                // Either dimension can raise the class. Example: 1920x800 gives 1080p by width,
                // 1440x1080 gives 1080p by height, and 720x576 gives 576p.
                if (width >= 7000 || height > 2160) return "4320p"; if (width >= 3500 || height > 1440) return "2160p"; if (width >= 2400 || height > 1080) return "1440p";
                if (width >= 1800 || height > 720) return "1080p"; if (width >= 1200 || height > 576) return "720p"; if (height > 480) return "576p"; return "480p";
            }
            throw new Exception("No video track found.");
        }
        public static void ClearTitles(string file)
        {
            string xml = Run("mkvextract", file, "tags");
            // A video with no tags makes mkvextract print nothing, which is read as an empty Tags.
            XDocument doc = XDocument.Parse(string.IsNullOrWhiteSpace(xml) ? "<Tags />" : xml);
            // The list is a copy because tags are removed inside the loop. The Simple entries
            // below are copied for the same reason.
            foreach (XElement tag in doc.Root.Elements("Tag").ToList())
            {
                XElement targets = tag.Element("Targets");
                // A tag counts as global when it has no Targets or no element ending in UID. Only
                // its TITLE entries are removed, so track and chapter tags keep theirs. A global tag
                // left with no Simple is dropped, since mkvpropedit rejects a Tag without one.
                bool global = targets == null || !targets.Elements().Any(x => x.Name.LocalName.EndsWith("UID"));
                if (global) foreach (var title in tag.Descendants("Simple").Where(x => string.Equals((string)x.Element("Name"), "TITLE", StringComparison.OrdinalIgnoreCase)).ToList()) title.Remove();
                if (global && !tag.Elements("Simple").Any()) tag.Remove();
            }
            // The edited tags go to a uniquely named file beside the video. The finally block
            // deletes it even when saving or mkvpropedit fails.
            string replacement = Path.Combine(Path.GetDirectoryName(file), ".nexus-tags-" + Guid.NewGuid().ToString("N") + ".xml");
            try { doc.Save(replacement); Run("mkvpropedit", file, "--edit", "info", "--delete", "title", "--tags", "all:" + replacement); }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
        }
        public static string Hash(string file)
        {
            // Returns uppercase byte pairs joined by dashes, such as "3A-F0-…".
            using (var sha = System.Security.Cryptography.SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream));
        }
        public static void Save(string path, Journal journal)
        {
            // Readers never see a half-written journal. The bytes go to a side file, Flush(true)
            // pushes them to disk, and then Replace or Move swaps the file in.
            string temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] data = Encoding.UTF8.GetBytes(Json().Serialize(journal)); stream.Write(data, 0, data.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        public static IEnumerable<string> Files(string root, bool recursive, Action<string> warning)
        {
            foreach (string file in Directory.GetFiles(root, "*")) if (Path.GetExtension(file).Equals(".mkv", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(file).StartsWith(".nexus-")) yield return file;
            if (!recursive) yield break;
            foreach (string directory in Directory.GetDirectories(root))
            {
                // Skipping reparse points such as junctions keeps a link back to a parent folder
                // from looping forever.
                if (Path.GetFileName(directory).StartsWith(".nexusrename", StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                List<string> files;
                // A yield cannot sit inside a try that has a catch, so each subtree is listed in
                // full first. A failing folder deep down is reported by its parent's call, and
                // only its branch is dropped. Errors listing root itself reach the caller.
                try { files = Files(directory, true, warning).ToList(); }
                catch (Exception error) { warning(directory + ": " + error.Message); continue; }
                foreach (string file in files) yield return file;
            }
        }
    }
}

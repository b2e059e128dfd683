/*
 * Remembers what earlier generated maps looked like and biases new random choices away from them.
 * Record stores each finished map's Fingerprint in a per-level list, newest first, and pushes its
 * traits into short most-recent-first lists. FreshnessFactor and PickFresh read those lists to
 * scale pick weights, while MaxSimilarity scores a candidate against stored maps of its level
 * through Fingerprint.Similarity. Save writes one text line per recent list and per stored map,
 * and TryLoad rebuilds that state line by line, dropping damaged lines and setting unusable files
 * aside. Fingerprint.Of turns a Plan into something comparable, and Serialize and Parse carry a
 * Fingerprint through the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace InterestingLevels.Planning
{
    // THE MAKER'S MEMORY. Features fresh maps while not repeating recent
    // ones.
    //
    // History keeps the maps made for each level, newest first, and the
    // recent picks in each category, so the maker can tell what it has
    // shown lately.
    //
    // Everything in it is SOFT: PickFresh falls back to the bare
    // distribution whenever freshness zeroes every option.
    //
    // The file is safe to delete; it only keeps maps from repeating.
    public sealed class History
    {
        // How many recent picks a category keeps; module picks keep more.
        const int RecentLength = 8;
        /// <summary>
        /// Per-level module lists keep this many items instead of RecentLength, and ReadLine also
        /// caps every loaded recent list at this size.
        /// </summary>
        const int ModuleMemory = 60;

        /// <summary>
        /// TryLoad sets aside any file whose header number differs from this.
        /// </summary>
        public const int FileVersion = 2;
        /// <summary>
        /// SaveLines writes the version number and a note right after this text; TryLoad checks
        /// that the first line starts with it and reads the digits that follow.
        /// </summary>
        const string Header = "# InterestingLevels map history v";
        /// <summary>
        /// Files larger than 2 MiB are set aside without being read.
        /// </summary>
        public const long MaxFileBytes = 2L * 1024 * 1024;
        /// <summary>
        /// Upper bound on distinct levels: ReadLine refuses new levels past it, and SaveLines
        /// writes at most this many.
        /// </summary>
        const int MaxLevels = 64;

        /// <summary>
        /// Maps kept per level; Record and ReadLine treat anything below 1 as 1. TryLoad sets it
        /// from its length argument.
        /// </summary>
        public int Length = 25;

        // --- Long-term memory ---------------------------------------------

        readonly Dictionary<string, List<Fingerprint>> _maps = new Dictionary<string, List<Fingerprint>>();

        // Recent categorical items, most recent first, per category
        // ("shape", "modifier", "special", "crazy", ...).
        readonly Dictionary<string, List<string>> _recent = new Dictionary<string, List<string>>();

        // The maps made for this level, newest first.
        public IReadOnlyList<Fingerprint> MapsFor(string level)
        {
            List<Fingerprint> l;
            // A null level is looked up as the empty string, which is also the default Level of a
            // Fingerprint. An unknown level gets an empty array rather than a new list.
            return _maps.TryGetValue(level ?? "", out l) ? l : Array.Empty<Fingerprint>();
        }

        /// <summary>
        /// Walks every level's list on each call.
        /// </summary>
        public int MapCount => _maps.Values.Sum(l => l.Count);

        public IReadOnlyList<string> Recent(string category)
        {
            List<string> l;
            return _recent.TryGetValue(category, out l) ? l : Array.Empty<string>();
        }

        public void Push(string category, string item, int keep = RecentLength)
        {
            // Null or empty items are ignored, so unset fingerprint fields never enter the lists.
            if (string.IsNullOrEmpty(item)) return;
            List<string> l;
            if (!_recent.TryGetValue(category, out l)) _recent[category] = l = new List<string>();
            // Newest goes to the front and anything past keep is trimmed off the end: with keep 8
            // and eight items held, a ninth push drops the oldest.
            l.Insert(0, item);
            if (l.Count > keep) l.RemoveRange(keep, l.Count - keep);
        }

        public void Record(Fingerprint f)
        {
            if (f == null) return;
            List<Fingerprint> l;
            if (!_maps.TryGetValue(f.Level, out l)) _maps[f.Level] = l = new List<Fingerprint>();
            l.Insert(0, f);
            // The limit is Length but never below 1, so even with Length 0 the newest map is kept.
            if (l.Count > Math.Max(1, Length)) l.RemoveRange(Math.Max(1, Length), l.Count - Math.Max(1, Length));

            Push("shape", f.Shape);
            Push("modifier", f.Modifier);
            // Tag kinds are sorted before joining so the same set of kinds always gives the same
            // string; LastSpecialRooms splits this entry back apart.
            Push("special", f.Tags.Count == 0 ? "none" : string.Join("+", f.TagTypes.OrderBy(t => t)));
            // Start direction and start room are remembered per level by folding the level into
            // the category name.
            Push("startdir:" + f.Level, f.StartDir);
            Push("pattern", f.Pattern);
            Push("surprise", f.Surprise);
            Push("startroom:" + f.Level, f.StartRoom);
            Push("centerpiece", f.Centerpiece >= 0 ? "yes" : "no");
            Push("shortcut", f.Shortcut.Count > 0 ? "yes" : "no");
            Push("themes", f.Themes.Count == 0 ? "none" : string.Join("+", f.ThemeTypes.OrderBy(t => t)));
            // Besides the combined string, each theme here and each crazy name below is pushed on
            // its own, so single kinds can be judged fresh or stale individually.
            foreach (var t in f.ThemeTypes) Push("theme", t.ToString());
            var names = f.CrazyNames.Distinct().OrderBy(n => n).ToList();
            Push("crazy", names.Count == 0 ? "none" : string.Join("+", names));
            foreach (var n in names) Push("crazyone", n);
            // A '+' in the modifier puts it on the separate wildcard list as well.
            if (f.Modifier.Contains("+")) Push("wildcard", f.Modifier);
            // Each distinct module name is pushed once per map into a per-level list that holds up
            // to ModuleMemory entries.
            foreach (var m in f.Modules.Values.Distinct())
                Push("module:" + f.Level, m, ModuleMemory);
        }

        // How close the closest map of the same level is, and which one it
        // was. It returns 0 when there is nothing to compare to.
        public double MaxSimilarity(Fingerprint f, out int index)
        {
            index = -1;
            double best = 0;
            // Only maps of the same level are compared; Similarity would score others 0 anyway.
            var maps = MapsFor(f.Level);
            for (int i = 0; i < maps.Count; i++)
            {
                double s = Fingerprint.Similarity(f, maps[i]);
                // The strict comparison keeps the first, that is newest, map on ties and leaves
                // index at -1 when every score is 0.
                if (s > best) { best = s; index = i; }
            }
            return best;
        }

        // The special-room kinds on the most recent map.
        public HashSet<RoomTag> LastSpecialRooms()
        {
            var s = new HashSet<RoomTag>();
            // Depends on Record having pushed the sorted, '+'-joined tag kinds of the latest map
            // to the front of this list.
            var r = Recent("special");
            if (r.Count == 0 || r[0] == "none") return s;
            foreach (var part in r[0].Split('+'))
                if (Enum.TryParse<RoomTag>(part, out var t) && t != RoomTag.None) s.Add(t);
            return s;
        }

        // How much an item should be discounted for how recently it turned
        // up, 0.02..1: 1 for one not seen lately, far less for the last
        // thing that appeared. Each earlier appearance weighs less, falling
        // off geometrically with its distance from the most recent.
        public double FreshnessFactor(string category, string item, double strength)
        {
            // A strength of zero or less turns discounting off.
            if (strength <= 0) return 1;
            var r = Recent(category);
            double f = 1;
            for (int i = 0; i < r.Count; i++)
                if (r[i] == item) f *= 1 - strength * 0.9 * Math.Pow(0.6, i);
            // The floor of 0.02 keeps a repeated item pickable.
            return Math.Max(0.02, f);
        }

        // Pick an index by weight, preferring items not seen lately:
        // freshness-scaled weights first, and only then the bare
        // distribution so a category that cannot avoid its own history
        // still gets a pick.
        public int PickFresh(string category, IList<string> items, IList<double> weights,
            double strength, Rng rng)
        {
            var adjusted = new List<double>(items.Count);
            var r = Recent(category);
            // Only the single most recent pick is excluded outright; older ones are scaled by
            // FreshnessFactor.
            string last = r.Count > 0 ? r[0] : null;
            for (int i = 0; i < items.Count; i++)
            {
                double w = weights[i];
                // Weights of zero or less pass through unchanged, as does every weight when
                // strength is zero or less.
                if (w > 0 && strength > 0)
                {
                    // Never the same as the last pick; earlier repeats are
                    // discounted.
                    if (items[i] == last) w = 0;
                    else w *= FreshnessFactor(category, items[i], strength);
                }
                adjusted.Add(w);
            }
            // When the adjusted weights leave nothing pickable and PickWeighted returns a negative
            // index, the choice falls back to the original weights, so history can narrow a pick
            // but not block it. Nothing is pushed here; the outcome reaches the lists only through
            // Push or Record.
            int pick = rng.PickWeighted(adjusted);
            if (pick < 0) pick = rng.PickWeighted(weights);
            return pick;
        }

        // --- Persistence -------------------------------------------------

        public void Save(string path) => WriteLines(path, SaveLines());

        public List<string> SaveLines()
        {
            // This header is the first line TryLoad checks.
            var lines = new List<string>() { Header + FileVersion + " (safe to delete; it only keeps maps from repeating)" };
            foreach (var kv in _recent)
                lines.Add("R|" + kv.Key + "|" + string.Join("\t", kv.Value));
            // Only the first MaxLevels levels in dictionary order are written.
            foreach (var kv in _maps.Take(MaxLevels))
                for (int i = kv.Value.Count - 1; i >= 0; i--)
                    lines.Add("F|" + kv.Key + "|" + kv.Value[i].Serialize());
            return lines;
        }

        // Written to a temporary file first and then swapped in, so a crash
        // mid-write never leaves half a file.
        public static void WriteLines(string path, List<string> lines)
        {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines);
            // File.Replace swaps the finished temporary file in over the old one; if there is no
            // old file, a plain move is used.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static History Load(string path, int length)
        {
            // Any message TryLoad produces is dropped here.
            TryLoad(path, length, out var history);
            return history;
        }

        // Reads the history; returns a message worth reporting, or "".
        public static string TryLoad(string path, int length, out History history)
        {
            // The out value is always a usable History, and it stays empty unless lines are read.
            history = new History() { Length = length };
            try
            {
                // A temporary file left by an interrupted write is discarded and never read.
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                // A missing file is not an error: the result is an empty history and an empty
                // message.
                if (!File.Exists(path)) return "";

                var info = new FileInfo(path);
                if (info.Length > MaxFileBytes)
                    return SetAside(path, $"history file too large ({info.Length / 1024} KB)");

                var lines = File.ReadAllLines(path);
                if (lines.Length == 0 || !lines[0].StartsWith(Header))
                    return SetAside(path, "history file not recognised");
                // The digits right after the header text form the version, so a header written by
                // SaveLines reads as FileVersion. Any text after the digits is ignored.
                if (!int.TryParse(new string(lines[0].Substring(Header.Length).TakeWhile(char.IsDigit).ToArray()), out int version)
                    || version != FileVersion)
                    return SetAside(path, "history file from another version");

                int dropped = 0;
                for (int i = 1; i < lines.Length; i++)
                    if (!history.ReadLine(lines[i], length)) dropped++;
                return dropped > 0 ? $"skipped {dropped} damaged line(s) in the history file" : "";
            }
            catch (Exception e)
            {
                // Anything read before the exception is discarded, so the caller gets a fresh
                // history.
                history = new History() { Length = length };
                return SetAside(path, "history file unreadable (" + e.Message + ")");
            }
        }

        // Set a bad file aside rather than leaving it to be read,
        // rejected, and overwritten on every Save. Best effort: if the
        // file cannot be moved, that is said out loud rather than lost
        // silently.
        static string SetAside(string path, string why)
        {
            try
            {
                string bad = path + ".bad";
                // A .bad file from an earlier rejection is replaced, so only the latest rejected
                // file is kept.
                if (File.Exists(bad)) File.Delete(bad);
                File.Move(path, bad);
                return why + "; set aside as " + Path.GetFileName(bad) + " and started fresh";
            }
            catch (Exception e) { return why + "; started fresh (could not set it aside: " + e.Message + ")"; }
        }

        // false = the line was damaged and skipped.
        bool ReadLine(string line, int length)
        {
            // Blank lines and '#' lines count as read without error.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) return true;
            int a = line.IndexOf('|');
            int b = a < 0 ? -1 : line.IndexOf('|', a + 1);
            // A line needs at least two '|' characters. Everything after the second one, which may
            // hold more '|' from module lists, is passed on whole.
            if (a < 0 || b < 0) return false;
            string kind = line.Substring(0, a);
            string key = line.Substring(a + 1, b - a - 1);
            string rest = line.Substring(b + 1);
            // Keys must be 1 to 200 characters. At most 256 recent categories and MaxLevels levels
            // are accepted, which bounds how much one file can load.
            if (key.Length == 0 || key.Length > 200) return false;
            if (kind == "R")
            {
                if (_recent.Count >= 256 && !_recent.ContainsKey(key)) return false;
                // A repeated R key replaces the earlier list rather than merging with it.
                _recent[key] = rest.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(ModuleMemory).ToList();
                return true;
            }
            if (kind == "F")
            {
                var f = Fingerprint.Parse(key, rest);
                // Parse returns null for malformed text, and the line then counts as damaged.
                if (f == null) return false;
                List<Fingerprint> maps;
                if (!_maps.TryGetValue(key, out maps))
                {
                    if (_maps.Count >= MaxLevels) return false;
                    _maps[key] = maps = new List<Fingerprint>();
                }
                maps.Insert(0, f);
                // Maps arrive oldest first, so removing the last entry once over the limit removes
                // the oldest: with length 25 and 30 saved maps, the newest 25 remain.
                if (maps.Count > Math.Max(1, length)) maps.RemoveAt(maps.Count - 1);
                return true;
            }
            return false;
        }
    }

    // A compact record of one map, for comparing maps of the same level.
    public sealed class Fingerprint
    {
        public string Level = ""; // which level this map was of
        public string Shape = "";
        public string Modifier = "None";
        public string StartDir = "";
        public string Pattern = "";
        public string Surprise = "None";
        public string StartRoom = "";
        /// <summary>
        /// Cells, edges and extractions hold codes from Code and EdgeCode, so two maps can be
        /// compared by set overlap.
        /// </summary>
        public readonly HashSet<int> Cells = new HashSet<int>();
        public readonly HashSet<int> Edges = new HashSet<int>();
        public readonly HashSet<int> Extractions = new HashSet<int>();
        public readonly Dictionary<int, RoomTag> Tags = new Dictionary<int, RoomTag>();
        public readonly Dictionary<int, string> Modules = new Dictionary<int, string>(); // node -> room
        public int Centerpiece = -1;   // cell code, or -1
        public readonly HashSet<int> Shortcut = new HashSet<int>();   // cell codes
        public readonly Dictionary<int, LootTheme> Themes = new Dictionary<int, LootTheme>(); // lead cell -> theme
        public readonly Dictionary<int, CrazyRoom> Crazy = new Dictionary<int, CrazyRoom>();  // lead cell -> kind
        public readonly HashSet<string> Extras = new HashSet<string>();

        /// <summary>
        /// Names used for the crazy comparison: each distinct CrazyRoom kind, every extra string,
        /// and "Spiral" when the shape is Spiral.
        /// </summary>
        public IEnumerable<string> CrazyNames
        {
            get
            {
                foreach (var c in Crazy.Values.Distinct()) yield return c.ToString();
                foreach (var e in Extras) yield return e;
                if (Shape == "Spiral") yield return "Spiral";
            }
        }

        /// <summary>
        /// Packs a cell into one int that is distinct for 0 &lt;= y &lt; 128; for example (3,5)
        /// becomes 389.
        /// </summary>
        public static int Code(int x, int y) => x * 128 + y;
        /// <summary>
        /// Orders the pair so an edge gets the same code either way round: 389 and 390 give
        /// 389*16384+390 = 6373766. Codes stay distinct while cell codes stay under 16384.
        /// </summary>
        static int EdgeCode(int a, int b) => a < b ? a * 16384 + b : b * 16384 + a;

        public static Fingerprint Of(Plan p, string level)
        {
            var f = new Fingerprint { Level = level ?? "" };
            for (int x = 0; x < p.Width; x++)
                for (int y = 0; y < p.Height; y++)
                {
                    // Inactive cells are left out entirely, including as edge ends.
                    if (!p.Active(x, y)) continue;
                    int c = Code(x, y);
                    f.Cells.Add(c);
                    // Only right and down neighbours are checked, so each adjacency is added once.
                    if (p.Active(x + 1, y)) f.Edges.Add(EdgeCode(c, Code(x + 1, y)));
                    if (p.Active(x, y + 1)) f.Edges.Add(EdgeCode(c, Code(x, y + 1)));
                    // Tags on shortcut cells are not stored, so those cells feed Similarity only
                    // through the Shortcut set.
                    if (p.Tags[x, y] != RoomTag.None && !p.InShortcut(new Cell(x, y)))
                        f.Tags[c] = p.Tags[x, y];
                }
            foreach (var e in p.Extractions) f.Extractions.Add(Code(e.X, e.Y));
            if (p.Centerpiece is Cell cp) f.Centerpiece = Code(cp.X, cp.Y);
            foreach (var c in p.ShortcutCells) f.Shortcut.Add(Code(c.X, c.Y));
            // Themed and crazy groups are keyed by the code of their first cell, and groups with
            // no cells are skipped.
            foreach (var t in p.Themes)
                if (t.Cells.Count > 0) f.Themes[Code(t.Cells[0].X, t.Cells[0].Y)] = t.Theme;
            foreach (var c in p.Crazy)
                if (c.Cells.Count > 0) f.Crazy[Code(c.Cells[0].X, c.Cells[0].Y)] = c.Kind;
            return f;
        }

        public IEnumerable<RoomTag> TagTypes => Tags.Values.Distinct();
        public IEnumerable<LootTheme> ThemeTypes => Themes.Values.Distinct();

        // How alike two maps of the same level are, 0..1. The layout is
        // what the cell and edge sets describe and carries most weight.
        public static double Similarity(Fingerprint a, Fingerprint b)
        {
            // A missing map, or a map of another level, scores 0.
            if (a == null || b == null || a.Level != b.Level) return 0;

            // Special rooms, Jaccard-style at room granularity.
            double tags;
            // Two maps with no tags count as a full match; otherwise a match needs the same cell
            // code with the same tag. For example, 2 and 3 tags with 1 match give 1/(2+3-1) =
            // 0.25.
            if (a.Tags.Count == 0 && b.Tags.Count == 0) tags = 1;
            else
            {
                int match = 0;
                foreach (var kv in a.Tags)
                    if (b.Tags.TryGetValue(kv.Key, out var tv) && tv == kv.Value) match++;
                tags = (double)match / (a.Tags.Count + b.Tags.Count - match);
            }

            var crazyA = new HashSet<string>(a.CrazyNames);
            var crazyB = new HashSet<string>(b.CrazyNames);
            int crazyBoth = crazyA.Count(crazyB.Contains);
            double crazy = crazyA.Count + crazyB.Count == 0 ? 1 : (double)crazyBoth / (crazyA.Count + crazyB.Count - crazyBoth);

            // Things that decorate and shortcut a level count only a little.
            double extras = (a.Centerpiece == b.Centerpiece ? 1 : 0) * 0.3
                          + Jaccard(a.Shortcut, b.Shortcut) * 0.25
                          + ThemeSim(a.Themes, b.Themes) * 0.25
                          + crazy * 0.2;

            // These weights sum to 1, as do the four in extras, so s stays in 0..1. Identical maps
            // score 1, and maps with identical cells, edges and extractions but nothing else in
            // common still score 0.72.
            double s = 0.38 * Jaccard(a.Cells, b.Cells)
                     + 0.2 * Jaccard(a.Edges, b.Edges)
                     + 0.14 * Jaccard(a.Extractions, b.Extractions)
                     + 0.1 * tags
                     + 0.08 * (a.Shape == b.Shape ? 1 : 0)
                     + 0.05 * (a.Modifier == b.Modifier ? 1 : 0)
                     + 0.05 * extras;
            // Where both maps record their modules, matching modules per
            // node make up a fifth of the score.
            if (a.Modules.Count > 0 && b.Modules.Count > 0)
            {
                // Nodes are the union of both key sets, and a node is a hit only when both maps
                // have it with the same room. For example, 3 of 4 nodes matching turns s = 0.5
                // into 0.8*0.5 + 0.2*0.75 = 0.55.
                int hit = 0, all = 0;
                var keys = new HashSet<int>(a.Modules.Keys);
                keys.UnionWith(b.Modules.Keys);
                foreach (var k in keys)
                {
                    all++;
                    if (a.Modules.TryGetValue(k, out var va) && b.Modules.TryGetValue(k, out var vb) && va == vb)
                        hit++;
                }
                s = 0.8 * s + 0.2 * (all == 0 ? 0 : (double)hit / all);
            }
            return s;
        }

        static double ThemeSim(Dictionary<int, LootTheme> a, Dictionary<int, LootTheme> b)
        {
            // Empty on both sides counts as a full match, which also keeps the division away from
            // zero.
            if (a.Count == 0 && b.Count == 0) return 1;
            int match = 0;
            foreach (var kv in a) if (b.TryGetValue(kv.Key, out var t) && t == kv.Value) match++;
            return (double)match / (a.Count + b.Count - match);
        }

        static double Jaccard(HashSet<int> a, HashSet<int> b)
        {
            // As in ThemeSim, two empty sets count as identical; otherwise this is shared count
            // over union count.
            if (a.Count == 0 && b.Count == 0) return 1;
            int i = 0;
            foreach (var x in a) if (b.Contains(x)) i++;
            return (double)i / (a.Count + b.Count - i);
        }

        // --- Persistence ------------------------------------------------

        static string Esc(string s) => (s ?? "").Replace("|", "/").Replace(";", ",").Replace("=", "-").Replace("\n", " ");

        /// <summary>
        /// Writes 16 fields separated by ';' in a fixed order that Parse reads by position. Text
        /// fields pass through Esc so they cannot add separators.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Esc(Shape)).Append(';').Append(Esc(Modifier)).Append(';')
              .Append(Esc(StartDir)).Append(';').Append(Esc(Pattern)).Append(';')
              .Append(Esc(Surprise)).Append(';');
            sb.Append(Esc(StartRoom)).Append(';');
            sb.Append(string.Join(",", Cells)).Append(';');
            sb.Append(string.Join(",", Edges)).Append(';');
            sb.Append(string.Join(",", Extractions)).Append(';');
            // Enum values are written as their integer values.
            sb.Append(string.Join(",", Tags.Select(kv => kv.Key + ":" + (int)kv.Value))).Append(';');
            // Module entries are joined by '|', which is why ReadLine keeps everything after its
            // second '|' together. Esc turns any '|' or '=' inside a room name into '/' or '-'.
            sb.Append(string.Join("|", Modules.Select(kv => kv.Key + "=" + Esc(kv.Value)))).Append(';');
            sb.Append(Centerpiece).Append(';');
            sb.Append(string.Join(",", Shortcut)).Append(';');
            sb.Append(string.Join(",", Themes.Select(kv => kv.Key + ":" + (int)kv.Value))).Append(';');
            sb.Append(string.Join(",", Crazy.Select(kv => kv.Key + ":" + (int)kv.Value))).Append(';');
            sb.Append(string.Join(",", Extras.Select(Esc)));
            return sb.ToString();
        }

        public static Fingerprint Parse(string level, string line)
        {
            try
            {
                var p = line.Split(';');
                // Fewer than 11 fields is rejected. Lines with 11 to 13 fields load without
                // centerpiece, shortcut and themes, and lines with fewer than 16 load without
                // crazy kinds and extras.
                if (p.Length < 11) return null;
                var f = new Fingerprint
                {
                    Level = level,
                    Shape = p[0], Modifier = p[1], StartDir = p[2], Pattern = p[3],
                    Surprise = p[4], StartRoom = p[5],
                };
                Ints(p[6], f.Cells); Ints(p[7], f.Edges); Ints(p[8], f.Extractions);
                foreach (var kv in p[9].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var bits = kv.Split(':');
                    if (bits.Length == 2 && int.TryParse(bits[0], out int c) && int.TryParse(bits[1], out int t))
                        f.Tags[c] = (RoomTag)t;
                }
                foreach (var kv in p[10].Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Entries with no '=', or nothing before it, are skipped.
                    int x = kv.IndexOf('='); if (x <= 0) continue;
                    if (int.TryParse(kv.Substring(0, x), out int c)) f.Modules[c] = kv.Substring(x + 1);
                }
                if (p.Length >= 14)
                {
                    if (int.TryParse(p[11], out int cp)) f.Centerpiece = cp;
                    Ints(p[12], f.Shortcut);
                    foreach (var kv in p[13].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var b = kv.Split(':');
                        // Theme values outside 1..3, and crazy values outside 1..4 below, are
                        // dropped rather than cast.
                        if (b.Length == 2 && int.TryParse(b[0], out int c) && int.TryParse(b[1], out int t) && t >= 1 && t <= 3)
                            f.Themes[c] = (LootTheme)t;
                    }
                }
                if (p.Length >= 16)
                {
                    foreach (var kv in p[14].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var b = kv.Split(':');
                        if (b.Length == 2 && int.TryParse(b[0], out int c) && int.TryParse(b[1], out int t) && t >= 1 && t <= 4)
                            f.Crazy[c] = (CrazyRoom)t;
                    }
                    foreach (var e in p[15].Split(',', StringSplitOptions.RemoveEmptyEntries)) f.Extras.Add(e);
                }
                return f;
            }
            catch { return null; }
        }

        static void Ints(string s, HashSet<int> into)
        {
            // Numbers are parsed with the invariant culture, and pieces that do not parse are
            // skipped without error.
            foreach (var bit in s.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(bit, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) into.Add(v);
        }
    }
}

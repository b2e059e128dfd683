using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using InterestingLevels.Planning;
using UnityEngine;

namespace InterestingLevels
{
    // Tuning log - the feedback loop.
    //
    // The mod computes everything that matters at generation time (valuables vs. quota,
    // player counts, extraction goals) and then forgets it the moment the level loads.
    // Tuning by playfeel alone is guesswork.
    //
    // Now: one JSON line per level - what we set out to build for THIS level (layout,
    // features, modifiers, budget, goals, headcount, stranded-ness) - plus what the run
    // actually produced: the live haul, extractions completed, deaths, and the level
    // seconds. The line is written when the level ends or the next level generates.
    //
    // Discipline:
    //  - OBSERVE ONLY. Every accessor is read-only; nothing here rolls a random number, so
    //    a seeded run is identical with logging on or off.
    //  - Host-only: the live counting is gated on IsMasterClientOrSingleplayer.
    //  - Off-thread file I/O, so writing the log never costs a frame.
    internal static class Tuning
    {
        private static Record _open;
        private static string _runId;
        private static int _lastLevel;

        internal static string PathNow => Path.Combine(Paths.ConfigPath, "InterestingLevels.tuning.jsonl");
        private static string PathOld => Path.Combine(Paths.ConfigPath, "InterestingLevels.tuning.old.jsonl");

        internal static bool On => Cfg.TuningLog.Value && Cfg.Enabled.Value;

        // Private fields, read by reflection.
        private static readonly AccessTools.FieldRef<RoundDirector, bool> AllDone =
            Acc.Ref<RoundDirector, bool>("allExtractionPointsCompleted");
        private static readonly AccessTools.FieldRef<RoundDirector, int> PointsDone =
            Acc.Ref<RoundDirector, int>("extractionPointsCompleted");
        private static readonly AccessTools.FieldRef<RoundDirector, int> Points =
            Acc.Ref<RoundDirector, int>("extractionPoints");
        private static readonly AccessTools.FieldRef<RoundDirector, int> TotalHaul =
            Acc.Ref<RoundDirector, int>("totalHaul");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
            Acc.Ref<PlayerAvatar, bool>("deadSet");

        private static readonly object FileLock = new object();
        private static readonly HashSet<int> DeadNow = new HashSet<int>();   // players currently down (dedup)

        private sealed class Record
        {
            public string RunId;
            public string Level, Shape, Modifiers;
            public int LevelNumber, Chapter, Rooms, Players;
            public int Count, Goal, Points, PointsDone, Haul, Deaths;
            public double Total, Average;
            public bool Completed;          // allExtractionPointsCompleted seen during the level
            public float StartedAt;
            public List<string> Features = new List<string>();
        }

        // ---------------------------------------------------------------
        // Level transitions
        // ---------------------------------------------------------------

        internal static void LevelReady(LevelGenerator lg)
        {
            // Closing first flushes any level that never saw a clean end, and runs even when
            // logging is off so a stale record cannot leak into the next level.
            Close();                                 // a level never closed ends when the next one begins
            if (!On || lg == null) return;

            int level = Crazy.Level(out int chapter, out _);
            // A new run id starts on level 1, on the first level seen, or whenever the level
            // number fails to increase, which marks a restart.
            if (_runId == null || level <= 1 || level <= _lastLevel)
                _runId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            _lastLevel = level;

            // The plan is used only if it belongs to this generator; otherwise shape falls back to
            // "Game" and the room count comes from the generator itself.
            Plan plan = MapState.IsCurrent(lg) ? MapState.Plan : null;
            var r = new Record
            {
                RunId = _runId,
                LevelNumber = level,
                Chapter = chapter,
                Level = MapState.LevelName,
                Shape = (MapState.FromLayout && plan != null) ? plan.Shape.ToString() : "Game",
                Modifiers = MapState.ModifierName,
                Rooms = plan != null ? plan.RoomCount : Acc.ModuleAmount != null ? Acc.ModuleAmount(lg) : 0,
                StartedAt = Time.realtimeSinceStartup
            };
            // Player count is best effort here; Tick raises it to the highest count seen during
            // the level.
            try { r.Players = SemiFunc.PlayerGetList()?.Count ?? 0; } catch { }

            if (plan != null)
            {
                foreach (var t in plan.TaggedRooms) r.Features.Add(t.Key.ToString());
                // Themes already named by a tagged room are not listed twice.
                foreach (var t in ThemedRooms.All)
                    if (t.Value != LootTheme.None && !r.Features.Contains(t.Value.ToString()))
                        r.Features.Add(t.Value.ToString());
                if (plan.Centerpiece != null) r.Features.Add("Centerpiece");
                if (plan.ShortcutCells.Count > 0) r.Features.Add(plan.MiniShortcut ? "SmallShortcut" : "Shortcut");
                if (plan.Shape == Shape.Spiral) r.Features.Add(plan.MiniSpiral ? "SmallSpiral" : "Spiral");
                foreach (CrazyRoom kind in CrazyGame.PlacedKinds())
                    r.Features.Add(kind.ToString());
            }
            if (MapState.Wildcard) r.Features.Add("Wildcard");
            if (MapState.Stranded) r.Features.Add("Stranded");
            if (MapState.Escalating) r.Features.Add("Escalating");

            // Only the generation-time budget is taken here; Tick keeps raising it while the count
            // grows.
            r.Count = LootBudget.Count;     // scaling can land just after this point
            r.Total = LootBudget.Total;
            r.Average = LootBudget.AverageValue;
            // Dead-state tracking starts fresh for each level so a player still down from the last
            // one counts again.
            DeadNow.Clear();
            _open = r;
        }

        // ---------------------------------------------------------------
        // While the level runs
        // ---------------------------------------------------------------

        internal static void Tick()
        {
            if (_open == null) return;
            bool play;
            try { play = SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena(); }
            catch { play = false; }
            // Leaving a playable level, or entering the arena, ends the record.
            if (!play) { Close(); return; }
            // On a non-host client the record is discarded without being written, since the
            // counters it would read are not authoritative there.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { _open = null; return; } // remote: nothing to count

            // The budget only moves upward, so a later drop in LootBudget never overwrites the
            // peak.
            if (LootBudget.Count > _open.Count)
            {
                _open.Count = LootBudget.Count;
                _open.Total = LootBudget.Total;
                _open.Average = LootBudget.AverageValue;
            }

            RoundDirector rd = RoundDirector.instance;
            if (rd != null)
            {
                // A goal of zero is ignored so an unset value cannot replace one already seen.
                if (Acc.HaulGoal != null && Acc.HaulGoal(rd) > 0) _open.Goal = Acc.HaulGoal(rd);
                if (Points != null) _open.Points = Points(rd);
                if (PointsDone != null) _open.PointsDone = PointsDone(rd);
                if (TotalHaul != null) _open.Haul = TotalHaul(rd);
                // Completion is sticky: once seen it stays true even if the field later resets.
                if (AllDone != null && AllDone(rd)) _open.Completed = true;
            }

            // Deaths: count entries into the dead state; the set empties on respawn or
            // revive, so a player who dies twice counts twice.
            if (DeadSet == null) return;
            List<PlayerAvatar> list = null;
            try { list = SemiFunc.PlayerGetList(); } catch { }
            if (list == null) return;
            // The list is read every tick; the highest count seen is kept so someone leaving
            // mid-level is still counted.
            _open.Players = Math.Max(_open.Players, list.Count);
            foreach (PlayerAvatar p in list)
            {
                if (p == null) continue;
                int id = p.GetInstanceID();
                bool dead = DeadSet(p);
                // A death counts only on the transition into the dead state; the id leaves the set
                // once the player is alive again, so each later death counts too.
                if (dead && DeadNow.Add(id)) _open.Deaths++;
                else if (!dead) DeadNow.Remove(id);
            }
        }

        // ---------------------------------------------------------------
        // Write out (off-thread)
        // ---------------------------------------------------------------

        internal static void Close()
        {
            // The record is detached before anything else, so a second Close, or one reached from
            // Tick and LevelReady in the same frame, writes nothing.
            Record r = _open;
            _open = null;
            // With logging switched off mid-level, the open record is dropped rather than written.
            if (r == null || !On) return;

            string line = Json(r, Time.realtimeSinceStartup - r.StartedAt);
            // The limit is floored at 32 KB; a setting of 100 gives 102400 bytes, while 0 or a
            // negative value still gives 32768.
            long max = Math.Max(32, Cfg.TuningLogMaxKB.Value) * 1024L;
            string path = PathNow, old = PathOld;
            // The record is serialized on the calling thread so the worker only touches the file;
            // the lock keeps two queued writes from interleaving or racing the rollover.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    lock (FileLock)
                    {
                        var fi = new FileInfo(path);
                        // Rollover happens before the append, so the file can exceed the limit by
                        // one line; only one old generation is kept, and the previous one is
                        // deleted first because File.Move fails if the target exists.
                        if (fi.Exists && fi.Length > max)
                        {
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(path, old);
                        }
                        // UTF-8 without a byte order mark, so every line, including the first,
                        // parses as plain JSON.
                        File.AppendAllText(path, line + "\n", new UTF8Encoding(false));
                    }
                }
                catch (Exception e) { Plugin.Log.LogInfo("[tuning] couldn't write the tuning log: " + e.Message); }
            });
        }

        // ---------------------------------------------------------------
        // JSON (hand-rolled - the mod ships no serializer)
        // ---------------------------------------------------------------

        private static string Json(Record r, float seconds)
        {
            var sb = new StringBuilder(320);
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.Append('{');
            Str(sb, "run", r.RunId); sb.Append(',');
            sb.Append("\"level\":").Append(r.LevelNumber).Append(',');
            // Chapter is omitted when it is zero or below, so readers must treat it as optional.
            if (r.Chapter > 0) sb.Append("\"chapter\":").Append(r.Chapter).Append(',');
            Str(sb, "type", r.Level); sb.Append(',');
            sb.Append("\"rooms\":").Append(r.Rooms).Append(',');
            sb.Append("\"players\":").Append(r.Players).Append(',');
            Str(sb, "shape", r.Shape); sb.Append(',');
            sb.Append("\"features\":[");
            for (int i = 0; i < r.Features.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Quote(sb, r.Features[i]);
            }
            sb.Append("],");
            sb.Append("\"modifiers\":[");
            // Modifiers arrive as one name joined by '+', for example "Dark + Fast" becomes
            // ["Dark","Fast"]; empty or "None" gives an empty array.
            if (!string.IsNullOrEmpty(r.Modifiers) && r.Modifiers != "None")
            {
                string[] ms = r.Modifiers.Split('+');
                for (int i = 0; i < ms.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    Quote(sb, ms[i].Trim());
                }
            }
            sb.Append("],");
            sb.Append("\"valuables\":").Append(r.Count).Append(',');
            // Values are rounded and formatted invariantly so a comma decimal separator never
            // breaks the JSON.
            sb.Append("\"valueTotal\":").Append(Math.Round(r.Total).ToString(ci)).Append(',');
            sb.Append("\"valueAverage\":").Append(Math.Round(r.Average).ToString(ci)).Append(',');
            sb.Append("\"haulGoal\":").Append(r.Goal).Append(',');
            sb.Append("\"hauled\":").Append(r.Haul).Append(',');
            sb.Append("\"extractions\":").Append(r.Points).Append(',');
            sb.Append("\"extractionsDone\":").Append(r.PointsDone).Append(',');
            sb.Append("\"completed\":").Append(r.Completed ? "true" : "false").Append(',');
            sb.Append("\"deaths\":").Append(r.Deaths).Append(',');
            sb.Append("\"seconds\":").Append(Mathf.RoundToInt(seconds)).Append(',');
            Str(sb, "version", "1.4.2");
            sb.Append('}');
            return sb.ToString();
        }

        private static void Str(StringBuilder sb, string key, string value)
        {
            Quote(sb, key);
            sb.Append(':');
            // Null values are written as an empty string, never as JSON null.
            Quote(sb, value ?? "");
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}

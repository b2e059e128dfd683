using System.Collections.Generic;
using System.Linq;

namespace InterestingLevels.Planning
{
    /// <summary>
    /// The entry point: seed in, plan out. Rolls the modifiers, the crazy rooms, the surprise, the shape,
    /// the start direction and the extraction pattern, then builds candidates until one holds up and keeps
    /// the one least like the recent maps.
    /// </summary>
    public static class MapMaker
    {
        public static readonly string[] DirNames = new string[] { "left", "right", "up" };
        public static readonly string[] ModifierNames = new string[]
        {
            "Sprawling",
            "Labyrinth",
            "TreasurePocket",
            "GoldRush",
            "LongHaul",
            "Crowded",
            "ScavengerHunt",
        };
        private static readonly Modifier[] ModifierOrder = new Modifier[]
        {
            Modifier.Sprawling, Modifier.Labyrinth, Modifier.TreasurePocket,
            Modifier.GoldRush, Modifier.LongHaul, Modifier.Crowded, Modifier.ScavengerHunt,
        };
        private static readonly string[] PatternNames = new string[] { "Spread", "DeepFirst", "Ladder", "Sides" };

        /// <summary>
        /// Assembles one level: modifiers, the crazy-room draws (per-room chance, per-map cap), the
        /// surprise, the shape, then rolls candidates until one plan holds up. The optional steps
        /// (freshness, modifiers, centerpiece, shortcuts, similarity) may fail on their own: whatever
        /// fails is dropped and noted, and the map is built without it.
        /// </summary>
        public static MakeResult Make(MakeRequest req, MakeConfig cfg, History history,
            System.Func<long> elapsedMs)
        {
            Rng rng = new Rng(req.Seed);
            MakeResult res = new MakeResult();
            res.Rooms = req.Rooms;
            res.DeadEnds = req.DeadEnds;
            // With freshness off or disallowed, fresh stays 0.0 and every history-based rule below
            // is skipped.
            double fresh = cfg.FreshnessAllowed ? cfg.Freshness : 0.0;

            // Freshness is optional - a step that fails on its own: noted, dropped, the map built without it.
            HashSet<RoomTag> lastSpecial = new HashSet<RoomTag>();
            try
            {
                cfg.Probe?.Invoke("Freshness");
                if (fresh > 0.0)
                {
                    lastSpecial = history.LastSpecialRooms();
                }
            }
            catch (System.Exception ex)
            {
                // A failed freshness read turns freshness off for the whole map, so the later
                // steps never see a half-read history.
                fresh = 0.0;
                res.StepFailures.Add(("Freshness", ex));
            }

            res.Modifier = Modifier.None;
            if (cfg.ModifiersAllowed && cfg.ModifiersOn && rng.Chance(cfg.ModifierChance))
            {
                try
                {
                    cfg.Probe?.Invoke("Modifiers");
                    List<double> modWeights = new List<double>();
                    for (int i = 0; i < ModifierNames.Length; i++)
                    {
                        modWeights.Add(i < cfg.ModifierWeights.Length ? cfg.ModifierWeights[i] : 0.0);
                    }
                    // The required-zero rules:
                    if (fresh > 0.0 && lastSpecial.Contains(RoomTag.Vault))
                    {
                        modWeights[2] = 0.0; // TreasurePocket would repeat the last map's vault
                    }
                    if (req.Extractions <= 0)
                    {
                        modWeights[4] = 0.0; // LongHaul needs an extraction point
                    }
                    if (fresh > 0.0 && history.Recent("modifier").Count > 0)
                    {
                        string[] lastMods = history.Recent("modifier")[0].Split('+');
                        // Only a pair from the last map zeroes its halves here. A single last
                        // modifier is left to PickFresh's own freshness handling.
                        if (lastMods.Length > 1) // the last map carried a pair: neither half repeats
                        {
                            for (int m = 0; m < modWeights.Count; m++)
                            {
                                if (lastMods.Contains(ModifierNames[m]))
                                {
                                    modWeights[m] = 0.0;
                                }
                            }
                        }
                    }
                    int modPick = history.PickFresh("modifier", ModifierNames, modWeights, fresh, rng);
                    // The pick is an index into ModifierNames but is mapped through ModifierOrder,
                    // so the two arrays must stay in the same order. The hard-coded indexes 2 and
                    // 4 above rely on that order too.
                    res.Modifier = (modPick >= 0 && modPick < ModifierOrder.Length) ? ModifierOrder[modPick] : Modifier.None;
                }
                catch (System.Exception ex)
                {
                    res.Modifier = Modifier.None;
                    res.StepFailures.Add(("Modifiers", ex));
                }
            }

            // CRAZY ROOMS: a shuffled list of per-room draws, each checked for possibility, recency,
            // chance and the per-map cap.
            // A crazy room rolled at the last visit is not rolled again.
            HashSet<string> crazyLast = new HashSet<string>();
            if (fresh > 0.0)
            {
                IReadOnlyList<string> lastCrazy = history.Recent("crazy");
                if (lastCrazy.Count > 0 && lastCrazy[0] != "none")
                {
                    foreach (string k in lastCrazy[0].Split('+'))
                    {
                        crazyLast.Add(k);
                    }
                }
            }
            int crazyCount = 0;
            int structured = 0; // the structural rooms kept
            // One roll per room: possibility -> cap -> recency -> probe -> chance (scaled by freshness).
            bool pick(string name, double chance, bool possible)
            {
                // CrazyFactor is read here but assigned further down. That is fine because pick is
                // only ever called from the roll loop, which runs after CrazyFactor is set.
                chance *= res.CrazyFactor;
                // Once crazyCount reaches the cap, every later room in the shuffled order is
                // refused. A negative MaxPerMap counts as zero, which refuses all crazy rooms.
                if (!possible || chance <= 0.0 || crazyCount >= System.Math.Max(0, cfg.Crazy.MaxPerMap) || crazyLast.Contains(name))
                {
                    return false;
                }
                try
                {
                    cfg.Probe?.Invoke(name);
                }
                catch (System.Exception ex)
                {
                    res.StepFailures.Add((name, ex));
                    return false;
                }
                double now = chance * (fresh > 0.0 ? history.FreshnessFactor("crazyone", name, fresh) : 1.0);
                if (!rng.Chance(now))
                {
                    return false;
                }
                crazyCount++;
                return true;
            }
            EaseInSettings easeIn = cfg.EaseIn ?? new EaseInSettings { Enabled = false };
            res.CrazyFactor = easeIn.CrazyFactor(req.LevelNumber, req.Chapter, req.StartChapter);
            res.SmallMap = easeIn.IsSmall(req.Rooms);
            List<string> rollOrder = new List<string> { "Wildcard", "Spiral", "Stranded", "Escalating", "Nest", "Jackpot", "Pantry", "Domino" };
            rng.Shuffle(rollOrder);
            CrazySettings crazy = cfg.Crazy;
            foreach (string name in rollOrder)
            {
            switch (name)
            {
                case "Wildcard":
                    // Two modifiers at once, only when the modifier step is on and didn't fail.
                    if (!pick(name, crazy.Wildcard, cfg.ModifiersAllowed && cfg.ModifiersOn && !res.StepFailures.Any(f => f.Step == "Modifiers")))
                    {
                        break;
                    }
                    string[] lastMods = fresh > 0.0 && history.Recent("modifier").Count > 0
                        ? history.Recent("modifier")[0].Split('+') : new string[] { };
                    List<string> wildNames = Wildcards.Pairs.Select(Wildcards.Name).ToList();
                    List<double> wildWeights = Wildcards.Pairs.Select(pr =>
                        // LongHaul needs an ordinary extraction point; nothing from the last map repeats;
                        // no TreasurePocket right after a vault
                        ((pr.A == Modifier.LongHaul || pr.B == Modifier.LongHaul)
                            && (req.Extractions <= 0 || res.Spiral || res.Stranded))
                        || (lastMods.Contains(pr.A.ToString()) || lastMods.Contains(pr.B.ToString()))
                        || (fresh > 0.0 && lastSpecial.Contains(RoomTag.Vault)
                            && (pr.A == Modifier.TreasurePocket || pr.B == Modifier.TreasurePocket))
                        ? 0.0 : 1.0).ToList();
                    int wildPick = history.PickFresh("wildcard", wildNames, wildWeights, fresh, rng);
                    if (wildPick >= 0 && wildWeights[wildPick] > 0.0)
                    {
                        res.Modifier = Wildcards.Pairs[wildPick].A;
                        res.Modifier2 = Wildcards.Pairs[wildPick].B;
                    }
                    else
                    {
                        // pick already counted this seat. When no pair has a non-zero weight, the
                        // seat is handed back so a later room in the shuffled order can still use
                        // the cap.
                        crazyCount--; // didn't actually draw a wildcard - give the seat back
                    }
                    break;
                case "Spiral":
                    if (!pick(name, crazy.Spiral, !res.Has(Modifier.Labyrinth) && !res.Has(Modifier.LongHaul) && !(fresh > 0.0 && lastSpecial.Contains(RoomTag.Vault))))
                    {
                        break;
                    }
                    res.Spiral = true;
                    break;
                case "Stranded":
                    // Stranded: needs an extraction point, and never on a spiral or with LongHaul.
                    if (!pick(name, crazy.Stranded, req.Extractions >= 1 && !res.Has(Modifier.LongHaul) && !res.Spiral))
                    {
                        break;
                    }
                    res.Stranded = true;
                    break;
                case "Escalating":
                    if (!pick(name, crazy.Escalating, req.Extractions >= 2))
                    {
                        break;
                    }
                    res.Escalating = true;
                    break;
                default:
                    // The structural rooms: on a small map at most one of them.
                    bool structuralOk = !res.SmallMap || structured == 0;
                    switch (name)
                    {
                        case "Nest":
                            if (!pick(name, crazy.Nest, structuralOk))
                            {
                                break;
                            }
                            res.CrazyKinds.Add(CrazyRoom.Nest);
                            structured++;
                            break;
                        case "Jackpot":
                            if (!pick(name, crazy.Jackpot, structuralOk))
                            {
                                break;
                            }
                            res.CrazyKinds.Add(CrazyRoom.Jackpot);
                            structured++;
                            break;
                        case "Pantry":
                            if (!pick(name, crazy.Pantry, structuralOk))
                            {
                                break;
                            }
                            res.CrazyKinds.Add(CrazyRoom.Pantry);
                            structured++;
                            break;
                        case "Domino":
                            if (!pick(name, crazy.Domino, structuralOk))
                            {
                                break;
                            }
                            res.CrazyKinds.Add(CrazyRoom.Domino);
                            structured++;
                            break;
                    }
                    break;
            }
            }

            // The surprise: one per level at most. No grand hub on a Labyrinth or a spiral, no long
            // route vault on a spiral or right after a vault.
            res.Surprise = Surprise.None;
            if (rng.Chance(cfg.SurpriseChance))
            {
                string[] surpriseNames = new string[] { "LongRouteVault", "GrandHub", "LongDrop" };
                List<double> surpriseWeights = new List<double> { 1.0, 1.0, (cfg.VerticalRoomsKnown ? 1.0 : 0.0) };
                if (fresh > 0.0 && lastSpecial.Contains(RoomTag.Vault))
                {
                    surpriseWeights[0] = 0.0;
                }
                if (res.Has(Modifier.Labyrinth) || res.Spiral)
                {
                    surpriseWeights[1] = 0.0;
                }
                if (res.Spiral)
                {
                    surpriseWeights[0] = 0.0;
                }
                int surprisePick = history.PickFresh("surprise", surpriseNames, surpriseWeights, fresh, rng);
                // The cast assumes the Surprise enum lists its values right after None, in the
                // same order as surpriseNames. If all weights are zero and PickFresh returns a
                // negative index, the result is None.
                res.Surprise = surprisePick < 0 ? Surprise.None : (Surprise)(surprisePick + 1);
            }

            // A Sprawling level stretches the room count (1.25x-1.4x of the draw, cap 42% of the grid
            // area); the dead ends become a third of the stretched rooms.
            int roomTarget = req.Rooms;
            int deadEndTarget = req.DeadEnds;
            if (res.Has(Modifier.Sprawling))
            {
                float stretch = 1.25f + (float)rng.Next01() * 0.15f;
                // The bottom row is not usable, hence Height - 1. For example, 10x8 gives
                // floor(0.42*10*7) = 29 cells.
                int areaCap = (int)System.Math.Floor(0.42 * req.Width * (req.Height - 1)); // usable cells are y >= 1
                // For example, 20 rooms at a stretch of 1.3 round to 26, which is under the cap of
                // 29. The dead-end target then becomes 26 / 3 = 8.
                int stretched = System.Math.Min((int)System.Math.Round(roomTarget * stretch), areaCap);
                if (stretched <= roomTarget)
                { // no room to stretch: the modifier becomes a no-op
                    // When the stretch cannot add a room, the Sprawling half is dropped. A
                    // wildcard's second modifier slides into the first slot.
                    if (res.Modifier == Modifier.Sprawling) { res.Modifier = res.Modifier2; }
                    res.Modifier2 = Modifier.None;
                    res.Notes += "sprawl didn't fit; ";
                }
                else
                {
                    res.Sprawl = stretched / (float)roomTarget;
                    roomTarget = stretched;
                    deadEndTarget = roomTarget / 3;
                }
            }

            res.Rooms = roomTarget;
            res.DeadEnds = deadEndTarget;

            Shape shape;
            // A Spiral map always spirals, a Labyrinth winds, the Grand Hub surprise forces the hub.
            if (res.Spiral)
            {
                shape = Shape.Spiral;
            }
            else if (res.Has(Modifier.Labyrinth))
            {
                shape = Shape.Winding;
            }
            else if (res.Surprise == Surprise.GrandHub)
            {
                shape = Shape.Hub;
            }
            else
            {
                string[] shapeNames = new string[] { "Classic", "Winding", "Hub", "Compact" };
                int shapePick = history.PickFresh("shape", shapeNames, cfg.ShapeWeights.ToList(), fresh, rng);
                // The cast assumes the Shape enum starts with the order of shapeNames. A failed
                // pick falls back to the first shape.
                shape = (Shape)(shapePick < 0 ? 0 : shapePick);
            }

            // Starting direction: keyed by level so different levels don't lean the same way.
            res.StartDirection = history.PickFresh("startdir:" + req.Level, DirNames, new List<double> { 1.0, 1.0, 1.2 }, fresh, rng);
            if (res.StartDirection < 0)
            {
                // A failed pick falls back to index 2, which is "up" in DirNames.
                res.StartDirection = 2;
            }

            // Extraction point patterns.
            if (res.Has(Modifier.LongHaul))
            {
                res.Pattern = ExtractionPattern.AllDeep;
            }
            else if (res.Stranded)
            {
                res.Pattern = ExtractionPattern.Stranded;
            }
            else if (req.Extractions >= 2)
            {
                // In the equal-weight list, the order of PatternNames must match the
                // ExtractionPattern enum for the cast below.
                int patPick = history.PickFresh("pattern", PatternNames, PatternNames.Select(_ => 1.0).ToList(), fresh, rng);
                res.Pattern = (ExtractionPattern)(patPick < 0 ? 0 : patPick);
            }
            else
            {
                res.Pattern = ExtractionPattern.Spread;
            }

            // Centerpiece and Shortcut: optional steps, never on a spiral.
            bool wantCentre = false;
            bool wantShortcut = false;
            try
            {
                cfg.Probe?.Invoke("Centerpiece");
                double centerAdj = cfg.CenterpieceChance * (fresh > 0.0 ? history.FreshnessFactor("centerpiece", "yes", fresh) : 1.0);
                wantCentre = cfg.CenterpieceAllowed && rng.Chance(centerAdj)
                    && !res.Spiral;
            }
            catch (System.Exception ex)
            {
                wantCentre = false;
                res.StepFailures.Add(("Centerpiece", ex));
            }

            try
            {
                cfg.Probe?.Invoke("Shortcuts");
                double shortAdj = cfg.ShortcutChance * (fresh > 0.0 ? history.FreshnessFactor("shortcut", "yes", fresh) : 1.0);
                wantShortcut = cfg.ShortcutAllowed && rng.Chance(shortAdj)
                    && !res.Spiral;
            }
            catch (System.Exception ex)
            {
                wantShortcut = false;
                res.StepFailures.Add(("Shortcuts", ex));
            }

            // The special rooms: the config's chances, the modifiers' forced kinds, and a fresh
            // history quiets the kinds used recently.
            SpecialRoomSettings special = Copy(cfg.Special);
            if (!cfg.SpecialAllowed)
            {
                special.Enabled = false;
                special.ForceVault = false;
            }
            special.ForceVault = cfg.SpecialAllowed
                && (res.Has(Modifier.TreasurePocket) || res.Surprise == Surprise.LongRouteVault);
            special.ForceHidden = cfg.SpecialAllowed && res.Has(Modifier.ScavengerHunt)
                && !(fresh > 0.0 && lastSpecial.Contains(RoomTag.Hidden));
            if (fresh > 0.0)
            {
                special.Exclude = new HashSet<RoomTag>(lastSpecial);
                IReadOnlyList<string> lastSpecialEntry = history.Recent("special");
                foreach (RoomTag k in new[] { RoomTag.Vault, RoomTag.Hidden, RoomTag.Hazard, RoomTag.Quiet })
                {
                    double scale = 1.0;
                    // Entry 0 is skipped; the last map's tags are already in Exclude. Older maps
                    // fade out. For example, with fresh = 1, one hit at n = 1 scales by 1 -
                    // 0.9*0.6 = 0.46, and at n = 2 by 0.676.
                    for (int n = 1; n < lastSpecialEntry.Count; n++)
                    {
                        if (lastSpecialEntry[n].Split('+').Contains(k.ToString()))
                        {
                            scale *= 1.0 - fresh * 0.9 * System.Math.Pow(0.6, n);
                        }
                    }
                    // Never below 0.05, so a kind used often stays possible.
                    special.ChanceScale[k] = System.Math.Max(0.05, scale);
                }
            }

            // Room targets for the shortcut and spiral rungs of the build ladder, capped at 42% of
            // the usable area.
            int shortcutTarget = roomTarget;
            int miniShortcutTarget = roomTarget;
            bool hasExtractions = req.Extractions >= 1;
            if (wantShortcut && hasExtractions)
            {
                int areaCap = (int)System.Math.Floor(0.42 * req.Width * (req.Height - 1)); // the usable area
                // The upper bounds are +8 and +6 rooms. For example, 20 rooms with 29 cells give
                // 28 for the shortcut and 26 for the mini shortcut. When the area is smaller than roomTarget, Max keeps
                // roomTarget.
                shortcutTarget = System.Math.Max(roomTarget, System.Math.Min(roomTarget + Planner.RingCost - 1, areaCap));
                miniShortcutTarget = System.Math.Max(roomTarget, System.Math.Min(roomTarget + Planner.MiniRingCost - 1, areaCap));
            }
            int spiralTarget = roomTarget;
            if (res.Spiral && hasExtractions)
            {
                int areaCap = (int)System.Math.Floor(0.42 * req.Width * (req.Height - 1));
                // At least 16 rooms, at most 8 more than asked, within the area. For example, 10
                // rooms and 29 cells give 16.
                spiralTarget = System.Math.Max(roomTarget, System.Math.Min(System.Math.Max(roomTarget, 16), System.Math.Min(roomTarget + 8, areaCap)));
            }
            // The mini spiral rung works the same way with a floor of 12 and +7. For example, 10 rooms
            // give 12.
            int miniSpiralTarget = res.Spiral && hasExtractions
                ? System.Math.Max(roomTarget, System.Math.Min(System.Math.Max(roomTarget, 12), System.Math.Min(roomTarget + 7, (int)System.Math.Floor(0.42 * req.Width * (req.Height - 1)))))
                : roomTarget;

            Plan plan = null;
            Fingerprint lastFp = null;
            double bestScore = double.MaxValue;
            string reason = "no plan";
            bool compare = cfg.SimilarityAllowed;
            // With comparison on, 1 to 12 tries are made. With it off, exactly one try is made.
            int maxTries = compare ? System.Math.Min(12, System.Math.Max(1, cfg.MaxTries)) : 1;
            for (int t = 0; t < maxTries; t++)
            {
                // The budget is only checked once a plan exists, so the first successful candidate
                // is never cut off by this check.
                if (plan != null && elapsedMs() > cfg.BudgetMs)
                {
                    res.Notes += "time budget reached; ";
                    break;
                }
                // Each try gets its own stream, derived from the seed and the try index, so
                // candidates differ but the same seed always replays the same sequence of tries.
                // The multiply is unchecked so it wraps instead of throwing on overflow.
                Rng stream = new Rng(req.Seed ^ unchecked((int)0x9E3779B9 * (t + 1)));
                Plan cand = BuildOne(req, cfg, roomTarget, deadEndTarget, shape,
                    res, special, stream, elapsedMs, ref wantCentre, ref wantShortcut,
                    history, fresh, shortcutTarget, miniShortcutTarget,
                    spiralTarget, miniSpiralTarget, out reason);
                if (cand == null)
                {
                    continue;
                }
                res.Tries = t + 1;
                Fingerprint fp = Fingerprint.Of(cand, req.Level);
                fp.Shape = cand.Shape.ToString();
                fp.Modifier = res.ModifierName;
                if (res.Escalating) { fp.Extras.Add("Escalating"); }
                if (res.Stranded && cand.Shape != Shape.Spiral) { fp.Extras.Add("Stranded"); }
                if (res.Wildcard) { fp.Extras.Add("Wildcard"); }
                fp.StartDir = DirNames[System.Math.Max(0, System.Math.Min(2, res.StartDirection))];
                fp.Pattern = res.Pattern.ToString();
                fp.Surprise = res.Surprise.ToString();
                // A similarity failure is optional: the map keeps the first successful build.
                double score = 0.0;
                if (compare)
                {
                    try
                    {
                        cfg.Probe?.Invoke("Similarity");
                        score = history.MaxSimilarity(fp, out _);
                    }
                    catch (System.Exception ex)
                    {
                        // Once similarity fails, comparison stays off. The score of 0.0 makes this
                        // candidate win and normally ends the loop.
                        compare = false;
                        score = 0.0;
                        res.StepFailures.Add(("Similarity", ex));
                    }
                }
                // The comparison is strict, so on a tie the earlier candidate is kept.
                if (score < bestScore)
                {
                    plan = cand;
                    lastFp = fp;
                    bestScore = score;
                }
                // A candidate under the threshold ends the search at once. It is not compared
                // against later tries.
                if (score < cfg.SimilarityThreshold)
                {
                    break;
                }
            }
            if (plan == null)
            {
                // No plan held up: the draw stops with the reason as its error.
                res.Error = reason;
                return res;
            }

            // The winner is already valid and verified; apply it once.
            res.Plan = plan;
            res.Fingerprint = lastFp;
            res.Rooms = plan.RoomCount;
            res.Spiral = plan.Shape == Shape.Spiral;
            if (res.Spiral)
            {
                // A spiral map is never stranded.
                res.Stranded = false;
            }
            res.CrazyKinds.Clear();
            foreach (CrazySlot slot in plan.Crazy)
            {
                res.CrazyKinds.Add(slot.Kind);
            }
            // This is recomputed from the final room count against the requested count, never
            // below 1. The division guards against zero requested rooms.
            res.Sprawl = System.Math.Max(1.0f, plan.RoomCount / (float)System.Math.Max(1, req.Rooms));
            res.Centerpiece = plan.Centerpiece.HasValue;
            res.Shortcut = plan.ShortcutCells.Count > 0;
            res.ThemedRooms = plan.Themes.Count;
            if (wantCentre && !res.Centerpiece)
            {
                res.Notes += "no room for a centerpiece; ";
            }
            if (wantShortcut && !res.Shortcut)
            {
                res.Notes += "no room for a shortcut; ";
            }
            res.Similarity = bestScore;
            if (bestScore >= cfg.SimilarityThreshold)
            {
                res.Notes += "kept the most different of " + res.Tries + " tries; ";
            }

            return res;
        }

        /// <summary>
        /// One full build attempt: plan -> extraction rooms -> connect -> special rooms -> crazy rooms
        /// and themes. Null when no candidate survives; `err` says why. Shares wantCentre/wantShortcut
        /// with the caller so a failing step stays dropped across tries.
        /// </summary>
        private static Plan BuildOne(MakeRequest req, MakeConfig cfg, int rooms, int dead, Shape shape,
            MakeResult res, SpecialRoomSettings special, Rng rng,
            System.Func<long> elapsedMs, ref bool wantCentre, ref bool wantShortcut,
            History history, double fresh,
            int shortcutRooms,
            int miniShortcutRooms,
            int spiralRooms,
            int miniSpiralRooms,
            out string err)
        {
            err = "no plan";
            for (int tries = 0; tries < 10; tries++)
            {
                // This limit is twice the outer budget. It can end a try with no plan at all,
                // unlike the outer check.
                if (elapsedMs() > cfg.BudgetMs * 2)
                {
                    err = "time budget";
                    return null;
                }
                Plan plan = null;
                // Ladders: the Centerpiece stays wanted for the first 8 tries, the Shortcut for 7,
                // the spiral for 6 (the last two of them as a mini spiral); then the plain shapes.
                bool wantC = wantCentre && tries < 8;
                bool wantS = wantShortcut && tries < 7;
                // Tries 0 to 5 stay spiral, 4 and 5 as the mini spiral. From try 6 on, a spiral
                // request falls back to Classic, and the other shapes also become Classic.
                bool wantSpiral = shape == Shape.Spiral && tries < 6;
                bool miniSpiral = wantSpiral && tries >= 4;
                PlanSettings settings = new PlanSettings
                {
                    Shape = wantSpiral ? Shape.Spiral : (tries >= 6 || shape == Shape.Spiral ? Shape.Classic : shape),
                    Rooms = wantSpiral ? (miniSpiral ? miniSpiralRooms : spiralRooms) : (wantS ? ((tries < 4) ? shortcutRooms : miniShortcutRooms) : rooms),
                    MiniSpiral = miniSpiral,
                    LoopFrequency = cfg.LoopFrequency,
                    BranchFrequency = cfg.BranchFrequency,
                    Labyrinth = res.Has(Modifier.Labyrinth),
                    AttachNeeded = req.Extractions + req.Specials + (dead + 1) / 2,
                    StartDirection = res.StartDirection,
                    GrandHub = res.Surprise == Surprise.GrandHub,
                    LongBranch = res.Surprise == Surprise.LongRouteVault ? 4 + rng.Range(0, 2) : 0,
                    Centerpiece = wantC,
                    Shortcut = wantS,
                };
                try
                {
                    plan = Planner.Build(req.Width, req.Height, req.StartX, settings, rng, out err);
                }
                catch (System.Exception ex)
                {
                    // When neither optional feature was asked for, the failure belongs to the core
                    // planner and propagates to the caller.
                    if (!(wantC || wantS)) { throw; }
                    if (wantC) { res.StepFailures.Add(("Centerpiece", ex)); }
                    if (wantS) { res.StepFailures.Add(("Shortcuts", ex)); }
                    // These are ref parameters, so both features also stay off for every later
                    // candidate in Make.
                    wantCentre = wantShortcut = false;
                    err = ex.Message;
                    continue;
                }
                if (plan == null) { continue; }
                if (wantSpiral && plan.Shape != Shape.Spiral)
                {
                    err = "no room for a spiral";
                    continue;
                }
                // A spiral puts its extraction points on the outside; a stranded map that still
                // fails by the 9th try falls back to the spread pattern.
                ExtractionPattern pattern = plan.Shape == Shape.Spiral ? ExtractionPattern.Outer : res.Pattern;
                // Tries 8 and 9 give up on stranded. res is updated so the fingerprint and the
                // result report the pattern that was actually used.
                if (pattern == ExtractionPattern.Stranded && tries >= 8)
                {
                    pattern = ExtractionPattern.Spread;
                    res.Stranded = false;
                    res.Pattern = pattern;
                }
                RoomSelector.Place(plan, req.Extractions, req.Specials, dead, rng, pattern);
                if (plan.Extractions.Count < req.Extractions)
                {
                    err = "only " + plan.Extractions.Count + "/" + req.Extractions + " extraction spots";
                    continue;
                }
                if (pattern == ExtractionPattern.Stranded
                     && plan.Extractions.Any(e => RoomSelector.SpotDepth(plan, e) < 0.3))
                {
                    err = "stranded: an extraction point near the truck";
                    continue;
                }
                if (!plan.AllConnected())
                {
                    err = "not connected";
                    continue;
                }
                // A shortcut that does not hold does not fail the candidate. Only the shortcut
                // cells are cleared.
                if (plan.ShortcutCells.Count > 0 && !Planner.ShortcutHolds(plan, out string why))
                {
                    // A shortcut that doesn't hold is removed; the candidate stays.
                    plan.ClearShortcut();
                    err = "shortcut didn't hold (" + why + ")";
                }
                int askedRooms = settings.Rooms;
                // The plan was enlarged to fit a shortcut but got none, so it is retried rather
                // than kept at the inflated size.
                if (wantS && plan.ShortcutCells.Count == 0 && askedRooms > rooms)
                {
                    continue;
                }
                if (wantS && plan.MiniShortcut && askedRooms > miniShortcutRooms)
                {
                    continue;
                }
                // Optional special-room tagging: a failure drops the special rooms for the rest of
                // the map.
                if (special.Enabled || special.ForceVault || special.ForceHidden || plan.ShortcutCells.Count > 0)
                {
                    try
                    {
                        cfg.Probe?.Invoke("SpecialRooms");
                        // A plan with only a shortcut still goes through Tag, but with every
                        // special kind disabled.
                        SpecialRoomSettings spTag = (special.Enabled || special.ForceVault || special.ForceHidden) ? special : new SpecialRoomSettings { Enabled = false };
                        SpecialRooms.Tag(plan, spTag, rng);
                    }
                    catch (System.Exception ex)
                    {
                        // Tag runs again with all kinds disabled. The settings are switched off
                        // for every later candidate too.
                        SpecialRooms.Tag(plan, new SpecialRoomSettings { Enabled = false }, rng);
                        special.Enabled = false;
                        special.ForceVault = false;
                        special.ForceHidden = false;
                        res.StepFailures.Add(("SpecialRooms", ex));
                    }
                }
                // The spiral's heart room IS the vault (unless the special rooms failed).
                if (plan.SpiralHeart.HasValue && !res.StepFailures.Any(f => f.Step == "SpecialRooms"))
                {
                    Cell heart = plan.SpiralHeart.Value;
                    // The vault moves to the heart, so the map keeps one vault and the old cell is
                    // untagged.
                    if (plan.TaggedRooms.TryGetValue(RoomTag.Vault, out Cell oldVault))
                    {
                        plan.Tags[oldVault.X, oldVault.Y] = RoomTag.None;
                    }
                    plan.Tags[heart.X, heart.Y] = RoomTag.Vault;
                    plan.TaggedRooms[RoomTag.Vault] = heart;
                }
                // On a small map the crazy rooms go in before the themed pass; themes only land on
                // a plan that carries no crazy room.
                bool crazyOn = res.SmallMap && res.CrazyKinds.Count > 0;
                if (crazyOn)
                {
                    AssignCrazy(plan, res, rng);
                }
                // On a small map themes run only when no crazy room was placed, which keeps at
                // most one kind of feature there. On larger maps themes always get their chance
                // before the crazy rooms.
                if ((!crazyOn || plan.Crazy.Count == 0) && cfg.ThemesAllowed && cfg.Themes != null && cfg.Themes.Enabled
                     && !res.StepFailures.Any(f => f.Step == "Themes"))
                {
                    // A small map gets a copy capped at one theme. cfg.Themes itself is not
                    // changed.
                    ThemeSettings themes = !res.SmallMap ? cfg.Themes : new ThemeSettings
                    {
                        Enabled = cfg.Themes.Enabled, Chance = cfg.Themes.Chance, Max = 1, Weights = cfg.Themes.Weights,
                    };
                    try
                    {
                        cfg.Probe?.Invoke("Themes");
                        ThemePlanner.Assign(plan, themes, history, fresh, rng);
                    }
                    catch (System.Exception ex)
                    {
                        plan.Themes.Clear();
                        res.StepFailures.Add(("Themes", ex));
                    }
                }
                // On larger maps the crazy rooms go in after the themes.
                if (!crazyOn && res.CrazyKinds.Count > 0)
                {
                    AssignCrazy(plan, res, rng);
                }
                return plan;
            }
            return null;
        }

        /// <summary>Places the crazy rooms; a failure clears them and is noted, the map builds
        /// without them.</summary>
        private static void AssignCrazy(Plan plan, MakeResult res, Rng rng)
        {
            try
            {
                CrazyRooms.Assign(plan, res.CrazyKinds, rng);
            }
            catch (System.Exception ex)
            {
                plan.Crazy.Clear();
                // The failure is recorded under the first kind's name. Callers only get here with
                // at least one kind, so index 0 exists.
                res.StepFailures.Add((res.CrazyKinds[0].ToString(), ex));
            }
        }

        /// <summary>
        /// Exclude and ChanceScale are copied into new collections so the caller's sets are never
        /// shared. A null collection becomes an empty one.
        /// </summary>
        private static SpecialRoomSettings Copy(SpecialRoomSettings s)
        {
            return new SpecialRoomSettings
            {
                Enabled = s.Enabled,
                VaultChance = s.VaultChance,
                HiddenChance = s.HiddenChance,
                HazardChance = s.HazardChance,
                QuietChance = s.QuietChance,
                MaxPerMap = s.MaxPerMap,
                ForceVault = s.ForceVault,
                ForceHidden = s.ForceHidden,
                Exclude = new HashSet<RoomTag>(s.Exclude ?? new HashSet<RoomTag>()),
                ChanceScale = new Dictionary<RoomTag, double>(s.ChanceScale ?? new Dictionary<RoomTag, double>()),
            };
        }
    }
}

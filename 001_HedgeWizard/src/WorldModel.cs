/*
 * Simulates river flooding and terrain effects on a grid of WSquare tiles. RiverFlood keeps a tree
 * of RiverRecord links over river squares; while it has water sources, update pours its
 * toDistribute budget into the tree's frontier squares, and without sources it drains them.
 * WorldModel owns the tile grid, peasants, water centers and floods, and it gates every terrain
 * effect with a paired canSet/set check. Those setters also clear conflicting effects, kill
 * zombies, move peasants away and report losses. Floods and water centers are flagged for removal
 * rather than taken out of their lists, and new floods are queued in floodsToAdd rather than added
 * to riverFloods directly.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
    #region RiverFlood

    /// <summary>
    /// One connected body of flood water, held as a tree of RiverRecord links rooted at riverStart;
    /// it grows while it has sources and drains once it has none.
    /// </summary>
    public class RiverFlood
    {
        /// <summary>
        /// Water budget handed out over frontier squares by the next update call; update sets it to
        /// zero once it is spent or no frontier can take it.
        /// </summary>
        public int toDistribute;

        /// <summary>
        /// Water centers feeding this flood; a non-empty list switches update from draining to
        /// filling.
        /// </summary>
        private List<WaterCenter> sources;

        // root of the rivers-state tree, Just to be confusing
        public RiverRecord riverStart;

        private HedgeWizard main;
        /// <summary>
        /// Set by WorldModel.removeRiverFlood; flagged floods are skipped by merge scans and
        /// lookups but remain in their list.
        /// </summary>
        public bool remove;

        /// <summary>
        /// Water levels below levelFlood are stored as Soggy effect time; from levelFlood up to
        /// levelFull (100 more, so 26100) they are stored as Water effect time minus levelFlood.
        /// </summary>
        public static int levelFlood = 26000;
        public static int levelFull = RiverFlood.levelFlood + 100;

        /// <summary>
        /// Squares already walked in the current frontier search, so a square reached twice through
        /// the tree is only reported once.
        /// </summary>
        private Dictionary<WSquare, bool> visited = new Dictionary<WSquare, bool>();

        public override string ToString()
        {
            return "RF: Start=" + riverStart.ToString() + ", Srcs=" + sources.Count + ",Rmv=" + remove.ToString();
        }

        public RiverFlood(HedgeWizard main, WSquare startSquare)
        {
            riverStart = new RiverRecord(startSquare, null);
            sources = new List<WaterCenter>();
            this.main = main;
        }

        /// <summary>
        /// Builds the copy on the matching square of newWorld and rebuilds the record tree there;
        /// every source must be a key in waterCenterMapper, or the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public RiverFlood clone(WorldModel newWorld, Dictionary<WaterCenter, WaterCenter> waterCenterMapper)
        {
            RiverFlood newFlood = new RiverFlood(main, newWorld.getSquare(riverStart.square.x, riverStart.square.y));
            newFlood.riverStart = riverStart.cloneRecursive(newWorld, null);
            if (sources != null)
            {
                newFlood.sources = new List<WaterCenter>();
                foreach (WaterCenter oldsource in sources)
                {
                    newFlood.sources.Add(waterCenterMapper[oldsource]);
                }
            }
            newFlood.remove = remove;
            return newFlood;
        }

        /// <summary>
        /// Duplicate sources are ignored, so a center merged in twice still counts once.
        /// </summary>
        public void addSource(WaterCenter source)
        {
            if (!sources.Contains(source))
            {
                sources.Add(source);
            }
        }

        public void removeSource(WaterCenter source)
        {
            sources.Remove(source);
        }

        /// <summary>
        /// Index stays at 0 because each removeSource call shrinks the list, so the loop ends once
        /// the list is empty.
        /// </summary>
        public void clearSources()
        {
            int i = 0;
            while (i < sources.Count)
            {
                removeSource(sources[i]);
            }
        }

        public bool isFilling()
        {
            return sources.Count > 0;
        }

        /// <summary>
        /// Single frontier buffer shared by every RiverFlood; update clears it on entry, so its
        /// contents only hold for the update call in progress.
        /// </summary>
        static List<RiverRecord> s_updateFrontiersStatic = new List<RiverRecord>();

        /// <summary>
        /// Collects into frontiers every record in the subtree under start that can still take or
        /// pass on water; the visited set is reset first so each search starts fresh.
        /// </summary>
        public void getFrontierSquares(RiverRecord start, ref List<RiverRecord> frontiers, bool countZeroNeighbors)
        {
            visited.Clear();
            getFrontierSquaresRecurse(start, ref frontiers, countZeroNeighbors);
        }

        /// <summary>
        /// A record counts as a frontier when its square has exactly one river neighbour, holds
        /// less than levelFull water, has no children yet, or is linked to fewer records (parent
        /// plus children) than it has river neighbours. For example, a full square with three river
        /// neighbours but only a parent and one child is still a frontier.
        /// </summary>
        public void getFrontierSquaresRecurse(RiverRecord start, ref List<RiverRecord> frontiers, bool countZeroNeighbors)
        {
            if (visited.ContainsKey(start.square))
            {
                return;
            }
            visited[start.square] = true;
            int neighbors = RiverRecord.getNeighboringRiverSquares(start.square).Count;
            int children = 0;
            if (start.previousRR != null)
            {
                children += 1;
            }
            if (start.nextRRs != null)
            {
                children += start.nextRRs.Count;
            }
            if (neighbors == 1 || WaterCenter.getWaterInSquare(start.square, levelFlood) < RiverFlood.levelFull || start.nextRRs == null || children < neighbors)
            {
                frontiers.Add(start);
            }
            if (start.nextRRs != null)
            {
                foreach (RiverRecord child in start.nextRRs)
                {
                    getFrontierSquaresRecurse(child, ref frontiers, countZeroNeighbors);
                }
            }
        }

        /// <summary>
        /// Depth-first search of the whole tree from riverStart; returns null when the square is
        /// not part of this flood.
        /// </summary>
        public RiverRecord getRiverRecord(WSquare square)
        {
            return subtreeGetRiverRecord(riverStart, square);
        }

        private RiverRecord subtreeGetRiverRecord(RiverRecord subtree, WSquare square)
        {
            if (subtree.square == square)
            {
                return subtree;
            }
            if (subtree.nextRRs != null)
            {
                foreach (RiverRecord child in subtree.nextRRs)
                {
                    RiverRecord found = subtreeGetRiverRecord(child, square);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Grafts otherFlood's tree onto ours at ourJoinPoint, whose children are reset first, then
        /// takes over all of otherFlood's sources and clears them from it. If the merged flood is
        /// filling, any river neighbour of the join square not already linked as a parent or child
        /// becomes a new child record, so water can spread from the seam. otherFlood may be null
        /// when only the tree is copied, as removeSquareFromFlood does.
        /// </summary>
        public void absorbRiverFlood(RiverFlood otherFlood, RiverRecord theirJoinPoint, RiverRecord ourJoinPoint)
        {
            ourJoinPoint.nextRRs = new List<RiverRecord>();
            ourJoinPoint.addAllSquaresAfter(theirJoinPoint);
            ourJoinPoint.addAllSquaresBefore(theirJoinPoint);
            if (otherFlood != null)
            {
                foreach (WaterCenter source in otherFlood.sources)
                {
                    addSource(source);
                }
                otherFlood.clearSources();
            }
            if (sources.Count > 0)
            {
                List<WSquare> neighbors = RiverRecord.getNeighboringRiverSquares(ourJoinPoint.square);
                if (theirJoinPoint.previousRR != null)
                {
                    neighbors.Remove(theirJoinPoint.previousRR.square);
                }
                if (ourJoinPoint.previousRR != null)
                {
                    neighbors.Remove(ourJoinPoint.previousRR.square);
                }
                foreach (RiverRecord child in ourJoinPoint.nextRRs)
                {
                    neighbors.Remove(child.square);
                }
                foreach (WSquare neighbor in neighbors)
                {
                    ourJoinPoint.addNextRR(new RiverRecord(neighbor, ourJoinPoint));
                }
            }
        }

        /// <summary>
        /// Cuts a square out of this flood; returns false if the square is not in the tree.
        /// Removing the root flags the whole flood for removal, and each child subtree of the
        /// removed record becomes the root of a new flood queued through addRiverFlood.
        /// </summary>
        public bool removeSquareFromFlood(WSquare squareToRemove)
        {
            RiverRecord oldSquareRecord = getRiverRecord(squareToRemove);
            if (oldSquareRecord != null)
            {
                if (oldSquareRecord.previousRR != null)
                {
                    RiverRecord oldPredecessor = oldSquareRecord.previousRR;
                    oldPredecessor.nextRRs.Remove(oldSquareRecord);
                    // An emptied child list is set back to null because the frontier test treats
                    // null children as an unexpanded square.
                    if (oldPredecessor.nextRRs.Count == 0)
                    {
                        oldPredecessor.nextRRs = null;
                    }
                }
                else
                {
                    main.world.removeRiverFlood(this);
                }
                oldSquareRecord.previousRR = null;
                if (oldSquareRecord.nextRRs != null)
                {
                    foreach (RiverRecord child in oldSquareRecord.nextRRs)
                    {
                        RiverFlood newFlood = new RiverFlood(main, child.square);
                        child.previousRR = null;
                        newFlood.absorbRiverFlood(null, child, newFlood.riverStart);
                        main.world.addRiverFlood(newFlood);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Filling, while sources exist, repeats until the budget is spent: find frontiers, merge
        /// with any other flood that shares a frontier square, expand or drop full frontiers, then
        /// split the budget evenly over the rest. Draining, with no sources, lowers each frontier
        /// by trunc(5 * msPassed), so 16 ms takes 80 off each frontier square.
        /// </summary>
        public void update(double msPassed)
        {
            List<RiverRecord> allFrontiers = RiverFlood.s_updateFrontiersStatic;
            RiverFlood.s_updateFrontiersStatic.Clear();
            if (sources.Count > 0)
            {
                while (toDistribute > 0)
                {
                    allFrontiers.Clear();
                    getFrontierSquares(riverStart, ref allFrontiers, false);
                    // A merge changes the tree, so after one the frontier list is recomputed from
                    // scratch by continuing the outer loop.
                    bool merge = false;
                    foreach (RiverRecord fromLocRiverRecord in allFrontiers)
                    {
                        foreach (RiverFlood other in main.world.riverFloods)
                        {
                            if (other != this && !other.remove)
                            {
                                RiverRecord otherSquareRec = other.getRiverRecord(fromLocRiverRecord.square);
                                if (otherSquareRec != null)
                                {
                                    // The other flood's record for the shared square joins our
                                    // frontier record, and the other flood is flagged removed so
                                    // later scans skip it.
                                    absorbRiverFlood(other, otherSquareRec, fromLocRiverRecord);
                                    main.world.removeRiverFlood(other);
                                    merge = true;
                                    break;
                                }
                            }
                        }
                        if (merge)
                        {
                            break;
                        }
                    }
                    if (merge)
                    {
                        continue;
                    }
                    int i;
                    // Full frontiers without children are expanded into their next squares; full
                    // frontiers that already have children are dropped from this round since they
                    // can take no more water.
                    for (i = 0; i < allFrontiers.Count; i += 1)
                    {
                        if (WaterCenter.getWaterInSquare(allFrontiers[i].square, RiverFlood.levelFlood) == RiverFlood.levelFull)
                        {
                            if (allFrontiers[i].nextRRs == null)
                            {
                                allFrontiers[i].populateNextSquares();
                            }
                            else
                            {
                                allFrontiers.RemoveAt(i);
                                i -= 1;
                            }
                        }
                    }
                    // With nowhere to put water, the remaining budget is discarded rather than
                    // kept for later.
                    if (allFrontiers.Count == 0)
                    {
                        this.toDistribute = 0;
                        return;
                    }
                    int validFrontiers = allFrontiers.Count;
                    // Each pass gives every frontier toDistribute / validFrontiers, counted from
                    // the previous pass; a square that would reach levelFull takes only what it
                    // needs and is expanded. For example, a budget of 1000 over 3 frontiers gives
                    // 333 each, leaving 1; the next pass computes 1 / 3 = 0, so the leftover is
                    // zeroed and the loop ends.
                    do
                    {
                        int amount = toDistribute / validFrontiers;
                        // Only frontiers that took a whole share are counted for the next pass, so
                        // filled squares stop diluting the share.
                        validFrontiers = 0;
                        if (amount > 0)
                        {
                            int waterLevel;
                            foreach (RiverRecord loc in allFrontiers)
                            {
                                waterLevel = WaterCenter.getWaterInSquare(loc.square, RiverFlood.levelFlood);
                                if (waterLevel + amount < RiverFlood.levelFull)
                                {
                                    waterLevel += amount;
                                    toDistribute -= amount;
                                    validFrontiers += 1;
                                }
                                else
                                {
                                    toDistribute -= RiverFlood.levelFull - waterLevel;
                                    waterLevel = RiverFlood.levelFull;
                                    loc.populateNextSquares();
                                }
                                // The computed level is written back into the square's Soggy or
                                // Water effect time, using the split at levelFlood.
                                if (main.world.canSetWater(loc.square.x, loc.square.y))
                                {
                                    if (waterLevel < RiverFlood.levelFlood)
                                    {
                                        if (!loc.square.hasEffect(WSquare.EffectType.Soggy))
                                        {
                                            main.world.setSoggy(loc.square.x, loc.square.y);
                                        }
                                        if (loc.square.getEffect(WSquare.EffectType.Soggy).time != waterLevel)
                                        {
                                            loc.square.getEffect(WSquare.EffectType.Soggy).time = waterLevel;
                                            loc.square.dirty = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!loc.square.hasEffect(WSquare.EffectType.Water))
                                        {
                                            main.world.setWater(loc.square.x, loc.square.y);
                                        }
                                        loc.square.getEffect(WSquare.EffectType.Water).time = waterLevel - RiverFlood.levelFlood;
                                    }
                                }
                            }
                        }
                        else
                        {
                            toDistribute = 0;
                        }
                    }
                    while (validFrontiers > 0);
                }
            }
            else
            {
                getFrontierSquares(riverStart, ref allFrontiers, true);
                for (int i = 0; i < allFrontiers.Count; i += 1)
                {
                    RiverRecord loc = allFrontiers[i];
                    int waterLevel = WaterCenter.getWaterInSquare(loc.square, RiverFlood.levelFlood);
                    // util.trunc of the drain amount lets a short frame take off nothing at all.
                    waterLevel -= util.trunc(5 * msPassed);
                    // A drained square loses both water effects and leaves the tree; if it was the
                    // root, this flood is now flagged removed and the rest of the frontier list is
                    // abandoned.
                    if (waterLevel < 0)
                    {
                        loc.square.removeEffect(WSquare.EffectType.Water);
                        loc.square.removeEffect(WSquare.EffectType.Soggy);
                        removeSquareFromFlood(loc.square);
                        if (remove)
                        {
                            //after removing square from flood, we can get eliminated
                            break;
                        }
                    }
                    else if (waterLevel < RiverFlood.levelFlood)
                    {
                        if (loc.square.hasEffect(WSquare.EffectType.Water))
                        {
                            loc.square.removeEffect(WSquare.EffectType.Water);
                        }
                        if (!loc.square.hasEffect(WSquare.EffectType.Soggy))
                        {
                            loc.square.addEffect(WSquare.EffectType.Soggy);
                        }
                        loc.square.getEffect(WSquare.EffectType.Soggy).time = waterLevel;
                        loc.square.dirty = true;
                    }
                    else
                    {
                        loc.square.getEffect(WSquare.EffectType.Water).time = waterLevel - RiverFlood.levelFlood;
                    }
                }
            }
        }
    }

    #endregion

    #region WorldModel

    /// <summary>
    /// Game world state: a column-major tile grid indexed tiles[x][y], the peasants, the water
    /// centers and floods, plus the rules for placing effects on squares.
    /// </summary>
    public class WorldModel
    {
        public HedgeWizard main;

        public List<List<WSquare>> tiles;

        /// <summary>
        /// Water centers are only flagged by removeWaterCenter, so this list can hold entries whose
        /// removed flag is set.
        /// </summary>
        public List<WaterCenter> waterCenters = new List<WaterCenter>();

        public List<RiverFlood> riverFloods = new List<RiverFlood>();

        public List<Peasant> peasants;

        public double elapsedTime;

        private List<WSquare> _villageSquares;

        private WSquare _towerSquare;

        public WSquare wizardStartSquare;

        public string title;

        public Tutorial tutorial;

        /// <summary>
        /// Square where the last peasant passed to removePeasant stood.
        /// </summary>
        public WSquare mostRecentPeasantDieSquare;

        /// <summary>
        /// New floods waiting to join riverFloods; getRiverFlood searches here too, so a queued
        /// flood is found before it is moved over.
        /// </summary>
        public List<RiverFlood> floodsToAdd = new List<RiverFlood>();

        public void addWaterCenter(WaterCenter center)
        {
            if (!waterCenters.Contains(center))
            {
                waterCenters.Add(center);
            }
        }

        public void removeWaterCenter(WaterCenter center)
        {
            center.removed = true;
        }

        /// <summary>
        /// Returns the first flood, not flagged removed, that contains the square, searching live
        /// floods before queued ones; null when none holds it.
        /// </summary>
        public RiverFlood getRiverFlood(WSquare containsThisSquare)
        {
            foreach (RiverFlood flood in riverFloods)
            {
                if (!flood.remove && flood.getRiverRecord(containsThisSquare) != null)
                {
                    return flood;
                }
            }
            foreach (RiverFlood flood in floodsToAdd)
            {
                if (!flood.remove && flood.getRiverRecord(containsThisSquare) != null)
                {
                    return flood;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the square's flood, creating a new one rooted there and queueing it when none
        /// is found.
        /// </summary>
        public RiverFlood ensureRiverFlood(WSquare containsThisSquare)
        {
            RiverFlood found = getRiverFlood(containsThisSquare);
            if (found == null)
            {
                found = new RiverFlood(main, containsThisSquare);
                addRiverFlood(found);
            }
            return found;
        }

        public void addRiverFlood(RiverFlood flood)
        {
            floodsToAdd.Add(flood);
        }

        public void removeRiverFlood(RiverFlood flood)
        {
            flood.remove = true;
        }

        /// <summary>
        /// Built lazily on first read by scanning the whole grid; setEarth clears the cache so the
        /// next read rescans.
        /// </summary>
        public List<WSquare> villageSquares
        {
            get
            {
                if (this._villageSquares == null)
                {
                    this._villageSquares = new List<WSquare>();
                    for (int x = 0; x < this.tiles.Count; x += 1)
                    {
                        for (int y = 0; y < this.tiles[x].Count; y += 1)
                        {
                            if (tiles[x][y].structure == WSquare.StructureType.Village)
                            {
                                _villageSquares.Add(this.tiles[x][y]);
                            }
                        }
                    }
                }
                return this._villageSquares;
            }
        }

        /// <summary>
        /// Cached on first read; if several towers exist the last one in x-then-y scan order wins,
        /// and when none exists the cache stays null and every read rescans.
        /// </summary>
        public WSquare towerSquare
        {
            get
            {
                if (this._towerSquare == null)
                {
                    for (int x = 0; x < this.tiles.Count; x += 1)
                    {
                        for (int y = 0; y < this.tiles[x].Count; y += 1)
                        {
                            if (tiles[x][y].structure == WSquare.StructureType.Tower)
                            {
                                _towerSquare = this.tiles[x][y];
                            }
                        }
                    }
                }
                return this._towerSquare;
            }
        }

        /// <summary>
        /// Copies tiles, peasants, water centers, floods and save times. Water centers are cloned
        /// before floods so that waterCenterMapper already maps every old center to its copy when
        /// each flood rebuilds its source list.
        /// </summary>
        public WorldModel clone()
        {
            WorldModel worldClone = new WorldModel(main);
            worldClone.tiles = new List<List<WSquare>>();
            for (int x = 0; x < this.tiles.Count; x += 1)
            {
                worldClone.tiles.Add(new List<WSquare>());
                for (int y = 0; y < this.tiles[x].Count; y += 1)
                {
                    worldClone.tiles[x].Add(this.tiles[x][y].clone());
                }
            }
            worldClone.peasants = new List<Peasant>();
            foreach (Peasant peasant in this.peasants)
            {
                worldClone.peasants.Add(peasant.clone(worldClone));
            }
            worldClone.title = title;
            Dictionary<WaterCenter, WaterCenter> waterCenterMapper = new Dictionary<WaterCenter, WaterCenter>();
            foreach (WaterCenter center in this.waterCenters)
            {
                worldClone.waterCenters.Add(center.clone(worldClone));
                waterCenterMapper[center] = worldClone.waterCenters[worldClone.waterCenters.Count - 1];
            }
            foreach (RiverFlood flood in this.riverFloods)
            {
                worldClone.riverFloods.Add(flood.clone(worldClone, waterCenterMapper));
            }
            foreach (customSaveTime st in this.saveTimes)
            {
                worldClone.saveTimes.Add(st.clone());
            }
            worldClone.elapsedTime = this.elapsedTime;
            worldClone.wizardStartSquare = this.wizardStartSquare;
            return worldClone;
        }

        /// <summary>
        /// Clamps a continuous position to just inside the grid: with 20 columns an X of 25 becomes
        /// 19.99999, which still truncates to column 19. Y is checked against the height of column
        /// 0.
        /// </summary>
        public Vector2 ensureInBounds(Vector2 loc)
        {
            if (loc.X < 0)
            {
                loc.X = 0;
            }
            if (loc.X >= tiles.Count)
            {
                loc.X = tiles.Count - 0.00001f;
            }
            if (loc.Y < 0)
            {
                loc.Y = 0;
            }
            if (loc.Y >= tiles[0].Count)
            {
                loc.Y = tiles[0].Count - 0.00001f;
            }
            return loc;
        }

        /// <summary>
        /// X is clamped first so tiles[result.X] is a real column when Y is clamped against that
        /// column's own height.
        /// </summary>
        public Point forceIntoBounds(int x, int y)
        {
            Point result = new Point(x, y);
            if (x < 0)
            {
                result.X = 0;
            }
            if (x >= tiles.Count)
            {
                result.X = tiles.Count - 1;
            }
            if (y < 0)
            {
                result.Y = 0;
            }
            if (y >= tiles[result.X].Count)
            {
                result.Y = tiles[result.X].Count - 1;
            }
            return result;
        }

        public bool inBounds(int x, int y)
        {
            if (x < 0 || x >= tiles.Count || y < 0 || y >= tiles[x].Count)
            {
                return false;
            }
            return true;
        }

        public bool inBoundsAndNotBlank(int x, int y)
        {
            if (!inBounds(x, y) || tiles[x][y].terrain == WSquare.TerrainType.Blank)
            {
                return false;
            }
            return true;
        }

        public struct customSaveTime
        {
            public int time;

            public customSaveTime(int time)
            {
                this.time = time;
            }

            public customSaveTime clone()
            {
                return new customSaveTime(this.time);
            }

            public override string ToString()
            {
                return "saveTime: " + this.time;
            }
        }

        public List<customSaveTime> saveTimes = new List<customSaveTime>();

        public WorldModel(HedgeWizard main)
        {
            tiles = new List<List<WSquare>>();
            peasants = new List<Peasant>();
            this.main = main;
        }

        public void addPeasant(Peasant peasant)
        {
            peasants.Add(peasant);
        }

        public void removePeasant(Peasant peasant)
        {
            mostRecentPeasantDieSquare = peasant.getSquare();
            peasants.Remove(peasant);
            while (peasant.route.Count > 0)
            {
                peasant.RemoveWaypoint(peasant.route[peasant.route.Count - 1]);
            }
            if (main.hud.mode == peasant)
            {
                if (peasants.Count > 0)
                {
                    main.hud.mode = peasants[0];
                }
                else
                {
                    main.hud.mode = null;
                }
            }
        }

        /// <summary>
        /// Grows the grid as needed, padding new columns and cells with blank WSquare objects, so
        /// setting (3, 0) on an empty grid adds four columns. Columns can end up with different
        /// heights. The stored square's x and y are overwritten to match its slot.
        /// </summary>
        public void setSquare(int x, int y, WSquare square)
        {
            if (tiles.Count <= x)
            {
                for (int i = tiles.Count; i <= x; i += 1)
                {
                    tiles.Add(new List<WSquare>());
                }
            }
            if (tiles[x].Count <= y)
            {
                for (int i = tiles[x].Count; i <= y; i += 1)
                {
                    tiles[x].Add(new WSquare());
                }
            }
            square.x = x;
            square.y = y;
            tiles[x][y] = square;
        }

        public WSquare getSquare(int x, int y)
        {
            if (inBounds(x, y))
            {
                return tiles[x][y];
            }
            return null;
        }

        /// <summary>
        /// Parses spreadsheet-style column letters and a 1-based row: "A" is column 0, "Z" is 25,
        /// "AA" is (0+1)*26 + 0 = 26, "AB" is 27 and "BA" is (1+1)*26 + 0 = 52; row 1 maps to y 0.
        /// Returns null off the grid.
        /// </summary>
        public WSquare getSquare(string xstr, int y)  // Xstr like AB or AA
        {
            xstr = xstr.ToUpper();
            int x = 0;
            for (int i = 0; i < xstr.Length; i += 1)
            {
                // Single letter code converts to itself, aside from minus the beginning
                // We have to compensate for the lack of a 0th letter ourselves
                x += (Convert.ToInt32(xstr[i]) - Convert.ToInt32('A') + (i == xstr.Length - 1 ? 0 : 1)) * util.round(Math.Pow(26, xstr.Length - i - 1));
            }
            return getSquare(x, y - 1);
        }

        /// <summary>
        /// Squares off the grid count as river squares.
        /// </summary>
        public bool isRiverSquare(int x, int y)
        {
            return !inBounds(x, y) || tiles[x][y].riverBed;
        }

        /// <summary>
        /// Counts the four orthogonal neighbours that are on the grid and have no Water effect;
        /// with onlyRiverbeds, only riverbed squares count. For example, a corner square with one
        /// flooded and one dry neighbour returns 1.
        /// </summary>
        public int getNumDryNeighbors(int x, int y, bool onlyRiverbeds)
        {
            int dryNeighbors = 0;
            WSquare otherSquare = this.getSquare(x - 1, y);
            if (otherSquare != null && !otherSquare.hasEffect(WSquare.EffectType.Water))
            {
                if (!onlyRiverbeds || otherSquare.riverBed)
                {
                    dryNeighbors += 1;
                }
            }
            otherSquare = this.getSquare(x + 1, y);
            if (otherSquare != null && !otherSquare.hasEffect(WSquare.EffectType.Water))
            {
                if (!onlyRiverbeds || otherSquare.riverBed)
                {
                    dryNeighbors += 1;
                }
            }
            otherSquare = this.getSquare(x, y - 1);
            if (otherSquare != null && !otherSquare.hasEffect(WSquare.EffectType.Water))
            {
                if (!onlyRiverbeds || otherSquare.riverBed)
                {
                    dryNeighbors += 1;
                }
            }
            otherSquare = this.getSquare(x, y + 1);
            if (otherSquare != null && !otherSquare.hasEffect(WSquare.EffectType.Water))
            {
                if (!onlyRiverbeds || otherSquare.riverBed)
                {
                    dryNeighbors += 1;
                }
            }
            return dryNeighbors;
        }

        /// <summary>
        /// Maps each effect to its own placement check; Water and Soggy share the water check, and
        /// Zombie only needs a non-blank square on the grid.
        /// </summary>
        public bool canSetEffect(WSquare.EffectType effect, int x, int y)
        {
            switch (effect)
            {
                case WSquare.EffectType.Wind:
                    return canSetWind(x, y);
                case WSquare.EffectType.Fire:
                    return canSetFire(x, y, true);
                case WSquare.EffectType.Rain:
                    return canSetRain(x, y);
                case WSquare.EffectType.Water:
                case WSquare.EffectType.Soggy:
                    return canSetWater(x, y);
                case WSquare.EffectType.Smoke:
                    return canSetSmoke(x, y);
                case WSquare.EffectType.Zombie:
                    return canSetGenericEffect(x, y);
                case WSquare.EffectType.Earth:
                    return canSetEarth(x, y);
            }
            util.assert(false, "Need to handle this case");
            return false;
        }

        /// <summary>
        /// Soggy cannot be placed here and is set through setSoggy by the flood code; Zombie has no
        /// case because setZombie also takes a target square.
        /// </summary>
        public bool setEffect(WSquare.EffectType effect, int x, int y)
        {
            switch (effect)
            {
                case WSquare.EffectType.Fire:
                    return setFire(x, y, true);
                case WSquare.EffectType.Water:
                    return setWater(x, y);
                case WSquare.EffectType.Earth:
                    return setEarth(x, y);
                case WSquare.EffectType.Wind:
                    return setWind(x, y);
                case WSquare.EffectType.Soggy:
                    util.assert(false, "Let's make this illegal");
                    return false;
                case WSquare.EffectType.Rain:
                case WSquare.EffectType.Smoke:
                    return setGenericEffect(effect, x, y);
            }
            util.assert(false, "Need to handle this case");
            return false;
        }

        /// <summary>
        /// Base check for every effect: the square must be on the grid and not Blank.
        /// </summary>
        private bool canSetGenericEffect(int x, int y)  // Zombies and smoke and stuff
        {
            if (!inBounds(x, y) || tiles[x][y].terrain == WSquare.TerrainType.Blank)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rechecks through canSetEffect, so Rain and Smoke still get their own rules before the
        /// effect is added.
        /// </summary>
        private bool setGenericEffect(WSquare.EffectType effect, int x, int y)  // Zombies and smoke and stuff
        {
            if (!canSetEffect(effect, x, y))
            {
                return false;
            }
            tiles[x][y].addEffect(effect);
            return true;
        }

        public bool canSetEarth(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Altar)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rain needs a square that is not already raining, is not an altar, and passes the water
        /// check, so ocean squares reject it.
        /// </summary>
        public bool canSetRain(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].hasEffect(WSquare.EffectType.Rain))
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Altar)
            {
                return false;
            }
            return canSetWater(x, y);
        }

        /// <summary>
        /// Smoke only forms on forest that is neither burning nor flooded.
        /// </summary>
        public bool canSetSmoke(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].terrain != WSquare.TerrainType.Forest)
            {
                return false;
            }
            if (tiles[x][y].hasEffect(WSquare.EffectType.Fire) || tiles[x][y].hasEffect(WSquare.EffectType.Water))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true even when the square was already soggy.
        /// </summary>
        public bool setSoggy(int x, int y)
        {
            if (!canSetWater(x, y))
            {
                return false;
            }
            if (!tiles[x][y].hasEffect(WSquare.EffectType.Soggy))
            {
                tiles[x][y].addEffect(WSquare.EffectType.Soggy);
            }
            return true;
        }

        public bool canSetWater(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].terrain == WSquare.TerrainType.Ocean)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Flooding reports a loss for villages and towers, destroys food, and replaces fire, smoke
        /// and sogginess with water. Bridges keep their zombies and peasants; any other square
        /// kills its zombies and pushes its peasants out.
        /// </summary>
        public bool setWater(int x, int y)
        {
            if (!canSetWater(x, y))
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Village || tiles[x][y].structure == WSquare.StructureType.Tower)
            {
                main.loop.setLostString("The " + tiles[x][y].structure.ToString().ToLower() + " got flooded!", tiles[x][y]);
            }
            if (tiles[x][y].resource == WSquare.EffectType.Food)
            {
                tiles[x][y].resource = WSquare.EffectType.None;
            }
            tiles[x][y].addEffect(WSquare.EffectType.Water);
            tiles[x][y].removeEffect(WSquare.EffectType.Fire);
            tiles[x][y].removeEffect(WSquare.EffectType.Smoke);
            tiles[x][y].removeEffect(WSquare.EffectType.Soggy);
            if (tiles[x][y].structure != WSquare.StructureType.Bridge)
            {
                if (tiles[x][y].hasEffect(WSquare.EffectType.Zombie))
                {
                    tiles[x][y].removeEffect(WSquare.EffectType.Zombie);
                    main.sounds.ensureSound("zombieDie").playNew(false, util.rand.Next(200));
                }
                this.RunPeasantsAwayFromSquare(x, y);
            }
            return true;
        }

        /// <summary>
        /// Unlike earth, rain and fire, which all refuse altars, wind can only be placed on an
        /// altar that has no wind yet.
        /// </summary>
        public bool canSetWind(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].hasEffect(WSquare.EffectType.Wind))
            {
                return false;
            }
            if (tiles[x][y].structure != WSquare.StructureType.Altar)
            {
                return false;
            }
            return true;
        }

        public bool setWind(int x, int y)
        {
            if (!canSetWind(x, y))
            {
                return false;
            }
            tiles[x][y].addEffect(WSquare.EffectType.Wind);
            return true;
        }

        /// <summary>
        /// Toggles terrain: mountain or ocean becomes grass, anything else becomes a mountain that
        /// is no longer a riverbed and is cut from the first flood that contains it. Either way the
        /// square loses its structure, resource and effects, and its peasants are pushed out.
        /// </summary>
        public bool setEarth(int x, int y)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].terrain == WSquare.TerrainType.Mountain || tiles[x][y].terrain == WSquare.TerrainType.Ocean)
            {
                tiles[x][y].terrain = WSquare.TerrainType.Grass;
            }
            else
            {
                tiles[x][y].terrain = WSquare.TerrainType.Mountain;
                tiles[x][y].riverBed = false;
                for (int i = 0; i < this.riverFloods.Count; i += 1)
                {
                    if (this.riverFloods[i].removeSquareFromFlood(tiles[x][y]))
                    {
                        break;
                    }
                }
            }
            if (tiles[x][y].structure == WSquare.StructureType.Village || tiles[x][y].structure == WSquare.StructureType.Tower)
            {
                main.loop.setLostString("The " + tiles[x][y].structure.ToString().ToLower() + " got turned into a mountain!", tiles[x][y]);
            }
            if (tiles[x][y].resource == WSquare.EffectType.Gold)
            {
                main.loop.setLostString("The gold got buried by a mountain!", tiles[x][y]);
            }
            tiles[x][y].structure = WSquare.StructureType.None;
            // Clears the cached village list so the next read of villageSquares rescans the grid.
            _villageSquares = null; // a buried village is no longer one
            tiles[x][y].resource = WSquare.EffectType.None;
            tiles[x][y].removeEffect(WSquare.EffectType.Fire);
            tiles[x][y].removeEffect(WSquare.EffectType.Water);
            tiles[x][y].removeEffect(WSquare.EffectType.Smoke);
            tiles[x][y].removeEffect(WSquare.EffectType.Soggy);
            if (tiles[x][y].hasEffect(WSquare.EffectType.Zombie))
            {
                tiles[x][y].removeEffect(WSquare.EffectType.Zombie);
                main.sounds.ensureSound("zombieDie").playNew(false, util.rand.Next(200));
            }
            this.RunPeasantsAwayFromSquare(x, y);
            return true;
        }

        /// <summary>
        /// Neighbour order tried by runAway: +y, -y, +x, -x.
        /// </summary>
        static Point[] runAwayDirections = new Point[] { new Point(0, 1), new Point(0, -1), new Point(1, 0), new Point(-1, 0) };

        /// <summary>
        /// Moves the peasant to the centre of the first passable neighbour in runAwayDirections
        /// order and lets it collect that square's resource. A peasant with no passable neighbour
        /// is removed and plays a death sound; the return value is false in that case.
        /// </summary>
        public bool runAway(Peasant peasant)
        {
            // Knock the peasant into the first passable neighbouring square.
            WSquare peasSquare = peasant.getSquare();
            foreach (Point dir in WorldModel.runAwayDirections)
            {
                if (inBounds(peasSquare.x + dir.X, peasSquare.y + dir.Y))
                {
                    WSquare newSquare = tiles[peasSquare.x + dir.X][peasSquare.y + dir.Y];
                    if (newSquare.passable())
                    {
                        // Move the peasant to this square.
                        peasant.loc = new Vector2(newSquare.center.X, newSquare.center.Y);
                        peasant.collectResource();
                        return true;
                    }
                }
            }
            // We made it through the loop.  Poor peasent.  Or it has no where to go!  Kill it.
            this.removePeasant(peasant);
            main.sounds.ensureSound("peasantDie").playNew(false, util.rand.Next(250));
            return false;
        }

        /// <summary>
        /// Runners are gathered first because runAway can call removePeasant, and removing from
        /// peasants during the foreach over it would throw InvalidOperationException. The run-away
        /// sound plays even for a peasant that had nowhere to go.
        /// </summary>
        public void RunPeasantsAwayFromSquare(int x, int y)
        {
            List<Peasant> runners = null;
            foreach (Peasant peasant in this.peasants)
            {
                if (peasant.getSquare().x == x && peasant.getSquare().y == y)
                {
                    if (runners == null)
                    {
                        runners = new List<Peasant>();
                    }
                    runners.Add(peasant);
                }
            }
            if (runners != null)
            {
                foreach (Peasant peasant in runners)
                {
                    this.runAway(peasant);
                    string sexStr = peasant.girl ? "girl" : "guy";
                    main.sounds.ensureSound("peasantRunAway-" + sexStr).playNew(false, 0);
                }
            }
        }

        /// <summary>
        /// Fire needs a square that is not burning, has no Water effect and is not an altar, and
        /// then needs forest, a tower, a village, or a zombie when zombies is true.
        /// </summary>
        public bool canSetFire(int x, int y, bool zombies)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].hasEffect(WSquare.EffectType.Fire))
            {
                return false;
            }
            if (tiles[x][y].getEffect(WSquare.EffectType.Water) != null)
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Altar)
            {
                return false;
            }
            //should be all that is necessary
            if (tiles[x][y].terrain == WSquare.TerrainType.Forest || tiles[x][y].structure == WSquare.StructureType.Tower || tiles[x][y].structure == WSquare.StructureType.Village || (zombies && tiles[x][y].getEffect(WSquare.EffectType.Zombie) != null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Fire effect itself is only added on forest; on a tower or village the call still
        /// reports the loss, destroys food, kills zombies and pushes peasants out without adding
        /// fire.
        /// </summary>
        public bool setFire(int x, int y, bool zombies)
        {
            if (!canSetFire(x, y, zombies))
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Village || tiles[x][y].structure == WSquare.StructureType.Tower)
            {
                main.loop.setLostString("The " + tiles[x][y].structure.ToString().ToLower() + " burned down!", tiles[x][y]);
            }
            if (tiles[x][y].resource == WSquare.EffectType.Food)
            {
                tiles[x][y].resource = WSquare.EffectType.None;
            }
            if (tiles[x][y].terrain == WSquare.TerrainType.Forest)
            {
                tiles[x][y].addEffect(WSquare.EffectType.Fire);
                tiles[x][y].removeEffect(WSquare.EffectType.Smoke);
            }
            if (tiles[x][y].hasEffect(WSquare.EffectType.Zombie))
            {
                tiles[x][y].removeEffect(WSquare.EffectType.Zombie);
                main.sounds.ensureSound("zombieDie").playNew(false, util.rand.Next(200));
            }
            this.RunPeasantsAwayFromSquare(x, y);
            return true;
        }

        /// <summary>
        /// Reports a loss when zombies reach a tower or village square with no peasant on it, then
        /// places the zombie and gives it target as its peasantTarget.
        /// </summary>
        public bool setZombie(int x, int y, WSquare target)
        {
            if (!canSetGenericEffect(x, y))
            {
                return false;
            }
            if (tiles[x][y].structure == WSquare.StructureType.Tower || tiles[x][y].structure == WSquare.StructureType.Village)
            {
                bool peasInSquare = false;
                foreach (Peasant peasant in this.peasants)
                {
                    if (peasant.getSquare().x == x && peasant.getSquare().y == y)
                    {
                        peasInSquare = true;
                    }
                }
                if (!peasInSquare)
                {
                    main.loop.setLostString("Zombies have overrun the " + tiles[x][y].structure.ToString().ToLower() + "!!", tiles[x][y]);
                }
            }
            tiles[x][y].addEffect(WSquare.EffectType.Zombie);
            tiles[x][y].getEffect(WSquare.EffectType.Zombie).peasantTarget = target;
            return true;
        }
    }

    #endregion
}

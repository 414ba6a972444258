/*
 * Spreads a pool of water, toDistribute, over concentric tiers of squares around the rounded
 * average position of one or more source squares, with a dictionary mirroring tier membership.
 * Each square's water is stored in its effects: amounts below levelFlood go in the time of a Soggy
 * effect, and higher amounts go in the time of a Water effect that holds only the excess over
 * levelFlood. Adding or removing a source rebuilds the tiers from a single centre square. A new
 * tier that overlaps another live centre pulls all of that centre's sources over, merging the two.
 * During update, river squares holding Water register this centre with a RiverFlood and pass any
 * water above levelFull on to it.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
    public class WaterCenter
    {
        /// <summary>
        /// Tier 0 holds the centre square, and later tiers hold rings found as the radius grows;
        /// squareDict holds every square of every tier for membership checks.
        /// </summary>
        private List<List<WSquare>> squares;
        private Dictionary<WSquare, bool> squareDict;
        public List<WSquare> sources;
        public int toDistribute;
        private WorldModel world;
        public bool removed;

        // this is what will make us have rising tides... ALSO INCREASE THIS IN WorldModel::update
        public static int levelFlood = 2000;
        /// <summary>
        /// levelFull caps water on ordinary land squares, while riverbed and ocean squares use the
        /// much larger util.largeNumber cap in getSquareFullLevel.
        /// </summary>
        public static int levelFull = 2100;
        /// <summary>
        /// radius is the current reach of the outermost tier and grows by radiusInc on each spread
        /// step.
        /// </summary>
        private float radius = 0.5f;
        private static float radiusInc = 0.5f;

        // ignore this function. Use the one in WorldModel
        public WaterCenter(WorldModel world, WSquare source)
        {
            this.world = world;
            sources = new List<WSquare>();
            // With a null source, the centre has no sources and no tiers until a source is added.
            if (source != null)
            {
                addSource(source);
            }
        }

        public WaterCenter clone(WorldModel newWorld)
        {
            WaterCenter clone = null;
            if (sources.Count > 0)
            {
                // The first source goes through the constructor and builds a first tier. Those
                // tiers are then replaced by copies of the original's tiers, mapped to the new
                // world's squares by coordinates, and later sources are added directly without
                // rebuilding.
                clone = new WaterCenter(newWorld, newWorld.getSquare(sources[0].x, sources[0].y));
            }
            else
            {
                clone = new WaterCenter(newWorld, null);
            }
            for (int i = 1; i < sources.Count; ++i)
            {
                clone.sources.Add(newWorld.getSquare(sources[i].x, sources[i].y));
            }
            if (squares != null)
            {
                clone.squares = new List<List<WSquare>>();
                clone.squareDict = new Dictionary<WSquare, bool>();
                foreach (List<WSquare> squareList in squares)
                {
                    List<WSquare> newClone = new List<WSquare>();
                    foreach (WSquare orgSquare in squareList)
                    {
                        newClone.Add(newWorld.getSquare(orgSquare.x, orgSquare.y));
                        clone.squareDict[newClone[newClone.Count - 1]] = true;
                    }
                    clone.squares.Add(newClone);
                }
            }
            clone.toDistribute = this.toDistribute;
            clone.radius = this.radius;
            clone.removed = this.removed;
            return clone;
        }

        public WSquare getCenter()
        {
            // Presume that all rivers spawn with the same radius... If not, we need to do some sort of averaging algorithm.
            Vector2 mid = new Vector2();
            // Averages the source coordinates and rounds; for example, sources (2, 4) and (4, 6)
            // give (3, 5).
            foreach (WSquare square in sources)
            {
                mid.X += square.x;
                mid.Y += square.y;
            }
            return world.getSquare(util.round(mid.X / sources.Count), util.round(mid.Y / sources.Count));
        }

        private void clearAndCreateFirstTier()
        {
            if (squares == null)
            {
                squares = new List<List<WSquare>>();
                squareDict = new Dictionary<WSquare, bool>();
            }
            else
            {
                squares.Clear();
                squareDict.Clear();
            }

            List<WSquare> firstTier = new List<WSquare>();
            
            // find new center
            firstTier.Add(getCenter());
            // Tiers restart from the centre alone at radius 0.5, and this centre is taken off
            // every river flood; update registers it again when one of its river squares reaches
            // Water.
            addTier(firstTier);
            radius = 0.5f;
            foreach (RiverFlood rf in world.riverFloods)
            {
                rf.removeSource(this);
            }
        }

        private void addTier(List<WSquare> tier)
        {
            squares.Add(tier);
            foreach (WSquare square in tier)
            {
                // Dictionary.Add throws on a square already present, so a new tier must hold only
                // squares not yet in this centre, which the filter in update ensures.
                squareDict.Add(square, true);
            }

            // who is siphining my squares!?
            foreach (WSquare square in tier)
            {
                foreach (WaterCenter other in world.waterCenters)
                {
                    if (other != this && !other.removed && other.squareDict.ContainsKey(square))
                    {
                        // Moving every source over leaves the other centre empty, so its
                        // removeSource drops it from the world, while each addSource here rebuilds
                        // this centre's tiers.
                        while (other.sources.Count > 0)
                        {
                            WSquare toAdd = other.sources[0];
                            other.removeSource(toAdd);
                            this.addSource(toAdd);
                        }
                    }
                }
            }
        }

        public bool squareInWaterCenter(WSquare square)
        {
            return squareDict.ContainsKey(square);
        }

        public void addSource(WSquare source)
        {
            // Adding an existing source does nothing; a new one rebuilds the tiers around the
            // shifted centre.
            if (!sources.Contains(source))
            {
                sources.Add(source);
                clearAndCreateFirstTier();
            }
        }

        public void removeSource(WSquare source)
        {
            sources.Remove(source);
            // Removing the last source removes the whole centre from the world.
            if (sources.Count == 0)
            {
                world.removeWaterCenter(this);
            }
            else
            {
                clearAndCreateFirstTier();
            }
        }

        private static int getSquareFullLevel(WSquare square)
        {
            if (square.riverBed || square.terrain == WSquare.TerrainType.Ocean)
            {
                return util.trunc(util.largeNumber);
            }
            return levelFull;
        }

        // we don't know the levelFlood to use, because we might be rising tides
        public static int getWaterInSquare(WSquare square, int levelFlood)
        {
            // Soggy takes precedence over Water. A square with a Water time of 50 reads as 50 +
            // levelFlood, which is 2050 at the default 2000, and a square with neither effect
            // reads 0.
            int val = 0;
            if (square.hasEffect(WSquare.EffectType.Soggy))
            {
                val += util.trunc(square.getEffect(WSquare.EffectType.Soggy).time);
            }
            else if (square.hasEffect(WSquare.EffectType.Water))
            {
                val += levelFlood + util.trunc(square.getEffect(WSquare.EffectType.Water).time);
            }
            return val;
        }

        private static List<WSquare> s_updateTempSyncList = new List<WSquare>();

        public void update()
        {
            List<WSquare> consolidatedList = s_updateTempSyncList;
            consolidatedList.Clear();
            // Tiers are processed from the centre outward. Because a new tier is appended inside
            // this loop, the loop condition reaches it in the same call.
            for (int i = 0; i < squares.Count; i++)
            {
                List<WSquare> mainList = squares[i];
                // try to spread
                int numSquares = mainList.Count;
                {
                    do
                    {
                        int distributionLevel = 0;
                        consolidatedList.Clear();
                        // if we are on a tier beyond the first, we are either rivers or hills
                        if (i > 1)
                        {
                            // From the third tier on, if the tier has riverbed squares, the whole
                            // share goes only to those riverbed squares.
                            foreach (WSquare square in mainList)
                            {
                                if (square.riverBed)
                                {
                                    consolidatedList.Add(square);
                                }
                            }
                        }
                        if (consolidatedList.Count > 0)
                        {
                            // Integer division, so 900 units over 4 squares gives 225 each.
                            distributionLevel = toDistribute / consolidatedList.Count;
                            mainList = consolidatedList;
                        }
                        else
                        {
                            // On later passes, numSquares is the count of squares that took a full
                            // share in the previous pass, while mainList still holds every square
                            // of the tier.
                            distributionLevel = toDistribute / numSquares;
                        }
                        
                        numSquares = 0;
                        if (distributionLevel > 0)
                        {
                            // distribute the appropriate amount of water
                            foreach (WSquare square in mainList)
                            {
                                int waterLevel = getWaterInSquare(square, levelFlood);
                                // A square that can take the full share counts toward another
                                // pass. A square that would reach its cap is filled to the cap,
                                // and only the difference is taken from the pool, which is zero
                                // for a square that is already full.
                                if (waterLevel + distributionLevel < getSquareFullLevel(square))
                                {
                                    waterLevel += distributionLevel;
                                    toDistribute -= distributionLevel;
                                    numSquares++;
                                }
                                else // we couldn't distribute the full amount
                                {
                                    toDistribute -= (getSquareFullLevel(square) - waterLevel);
                                    waterLevel = getSquareFullLevel(square);
                                }
                                
                                // The amount has already been deducted from the pool above,
                                // whether or not canSetWater accepts this square.
                                if (world.canSetWater(square.x, square.y))
                                {
                                    if (waterLevel < levelFlood)
                                    {
                                        if (!square.hasEffect(WSquare.EffectType.Soggy))
                                        {
                                            world.setSoggy(square.x, square.y);
                                        }
                                        // dirty is set only when the Soggy amount actually
                                        // changes.
                                        if (square.getEffect(WSquare.EffectType.Soggy).time != waterLevel)
                                        {
                                            square.getEffect(WSquare.EffectType.Soggy).time = waterLevel;
                                            square.dirty = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!square.hasEffect(WSquare.EffectType.Water))
                                        {
                                            world.setWater(square.x, square.y);
                                        }
                                
                                        square.getEffect(WSquare.EffectType.Water).time = waterLevel - levelFlood;
                                        
                                        
                                        if (square.riverBed)
                                        {                                            
                                            RiverFlood flood = world.ensureRiverFlood(square);
                                            
                                            flood.addSource(this);
                                            // With levelFlood 2000 and levelFull 2100, a Water
                                            // time of 150 is 2150 in total, so 50 moves into the
                                            // flood's pool and the time drops to 100.
                                            if (square.getEffect(WSquare.EffectType.Water).time + levelFlood > levelFull)
                                            {
                                                int diff = util.trunc(square.getEffect(WSquare.EffectType.Water).time) + levelFlood - levelFull;
                                                flood.toDistribute += diff;
                                                square.getEffect(WSquare.EffectType.Water).time -= diff;                                            
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the pool is smaller than the number of squares, each share
                            // rounds down to zero and the remainder is discarded; for example, 3
                            // units over 4 squares.
                            toDistribute = 0;
                        }
                        // keep going if last time we added a square and there is water left to distribute
                    } while (numSquares > 0);
                }

                // try to spread to new squares
                if (toDistribute > 0 && i == squares.Count - 1) // if last square 
                {
                    // do this until we have new squares, or the radius takes in the whole map
                    while (radius <= 100)
                    {
                        // Spreads only from the last tier, and only with water left. Each step
                        // widens the radius by 0.5 and collects squares whose cell centres lie
                        // strictly within it and that no tier holds yet. From radius 0.5, the
                        // first step to 1.0 finds nothing, since the orthogonal neighbours sit
                        // exactly 1 away. The next step, to 1.5, takes the eight surrounding
                        // squares, because the diagonals are about 1.41 away.
                        List<WSquare> newTier = new List<WSquare>();
                        radius += radiusInc;
                        // reach bounds the scan box, which runs from centre - reach to centre +
                        // reach - 1 on each axis.
                        int reach = util.round(radius + 1);
                        WSquare center = getCenter();
                        Vector2 centerPos = new Vector2(center.x + 0.5f, center.y + 0.5f);
                        for (int x = center.x - reach; x < center.x + reach; ++x)
                        {
                            for (int y = center.y - reach; y < center.y + reach; ++y)
                            {
                                Vector2 squarePos = new Vector2(x + 0.5f, y + 0.5f);
                                WSquare square = world.getSquare(x, y);
                                if (square != null && util.getDistance(centerPos, squarePos) < radius && !squareInWaterCenter(square))
                                {
                                    newTier.Add(square);
                                }
                            }
                        }
                        if (newTier.Count > 0)
                        {
                            addTier(newTier);
                            // only spread one in each direction at the moment
                            if (squares.Count > 1)
                            {
                                break;
                            }
                        }

                        util.assert(radius <= 100, "That probably means we're in an infinite loop...");
                    }
                }
            }
        }
        public void Destroy()
        {
        }
    }
}

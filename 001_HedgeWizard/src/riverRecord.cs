/*
 * Represents a river as a tree of records, each wrapping one riverbed square, with a link to the
 * record it came from and a lazily filled list of next records. A null next list means the record
 * has not been expanded. populateNextSquares fills it from orthogonal riverbed neighbours, and
 * severChildrenIfAllEmpty can reset it to null when no child square holds Water or Soggy.
 * addAllSquaresAfter copies another tree's descendants under this record, and addAllSquaresBefore
 * follows another record's parent chain and adds it here as children. cloneRecursive rebuilds a
 * tree against another world's squares, matched by coordinates.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace HedgeWizard
{
    public class RiverRecord
    {
        public List<RiverRecord> nextRRs; // next in line, null if we haven't yet been traversed
        public WSquare square;
        public RiverRecord previousRR;

        public override string ToString()
        {
            return "RR: " + square + " (Nxt:" + (nextRRs == null ? "NULL" : Convert.ToString(nextRRs.Count)) + "\\Prv:" + (previousRR == null ? "NULL" : "Yes");
        }
        
        /// <summary>
        /// Requires nextRRs to be non-null, and every caller creates the list first; a record for
        /// this record's own square is refused after the assertion.
        /// </summary>
        public void addNextRR(RiverRecord next)
        {
            if (next.square == square)
            {
                util.assert(false, "That is not right");
                return;
            }
            nextRRs.Add(next);
        }
        
        public RiverRecord cloneRecursive(WorldModel newWorld, RiverRecord previous)
        {
            // The clone keeps null and empty next lists distinct, so unexpanded records stay
            // unexpanded in the new world.
            RiverRecord clone = new RiverRecord(newWorld.getSquare(square.x, square.y), previous);
            if (nextRRs != null)
            {
                clone.nextRRs = new List<RiverRecord>();
                foreach (RiverRecord rr in nextRRs)
                {
                    clone.addNextRR(rr.cloneRecursive(newWorld, clone));
                }
            }
            return clone;
        }

        // this function is here so we can modify it if we change the model
        
        private static List<WSquare> s_NeighboringRiverSquaresList = new List<WSquare>();
        
        /// <summary>
        /// Checks left, right, up and down in the world held by the static main instance and keeps
        /// only riverbed squares. The returned list is one shared static list that is cleared on
        /// each call, so it must be used before the next call.
        /// </summary>
        public static List<WSquare> getNeighboringRiverSquares(WSquare center)
        {
            WorldModel world = HedgeWizard.staticMain.world;
            s_NeighboringRiverSquaresList.Clear();
            List<WSquare> neighbors = s_NeighboringRiverSquaresList;
            WSquare neighbor = world.getSquare(center.x - 1, center.y);
            if (neighbor != null && neighbor.riverBed)
            {
                neighbors.Add(neighbor);
            }
            neighbor = world.getSquare(center.x + 1, center.y);
            if (neighbor != null && neighbor.riverBed)
            {
                neighbors.Add(neighbor);
            }
            neighbor = world.getSquare(center.x, center.y - 1);
            if (neighbor != null && neighbor.riverBed)
            {
                neighbors.Add(neighbor);
            }
            neighbor = world.getSquare(center.x, center.y + 1);
            if (neighbor != null && neighbor.riverBed)
            {
                neighbors.Add(neighbor);
            }
            return neighbors;
        }


        public RiverRecord(WSquare square, RiverRecord previousRR)
        {
            this.square = square;
            this.previousRR = previousRR;
        }
        
        public void populateNextSquares()
        {
            // Expands only once, and the square this record came from is removed so the walk never
            // turns straight back.
            if (nextRRs == null)
            {
                List<WSquare> neighbors = getNeighboringRiverSquares(square);
                if (previousRR != null)
                {
                    neighbors.Remove(previousRR.square);
                }
                nextRRs = new List<RiverRecord>();
                foreach (WSquare neighbor in neighbors)
                {
                    addNextRR(new RiverRecord(neighbor, this));
                }
            }
        }
        
        public void addAllSquaresAfter(RiverRecord theirRR)
        {
            if (theirRR.nextRRs != null)
            {
                if (nextRRs == null)
                {
                    nextRRs = new List<RiverRecord>();
                }
                foreach (RiverRecord rr in theirRR.nextRRs)
                {
                    // Copies are made rather than sharing the other tree's records, so each copy's
                    // previousRR points into this tree.
                    RiverRecord ourRR = new RiverRecord(rr.square, this);
                    addNextRR(ourRR);
                    ourRR.addAllSquaresAfter(rr);
                }
            }
        }

        static int recurseDepth = 0;
        public void addAllSquaresBefore(RiverRecord theirRR)
        {
            // The static depth counter caps the ancestor walk at about 100 levels; it is raised
            // before each recursive step and lowered after.
            if (recurseDepth > 100)
            {
                util.assert(false, "woops");
                return;
            }
            // add ourselves
            if (theirRR.previousRR != null)
            {
                if (nextRRs == null)
                {
                    nextRRs = new List<RiverRecord>();
                }
                // For a chain A to B to C passed in as C, this adds a record for B as a child
                // here, then adds B's other children (except this square and B's own square) as
                // leaf children of that record. It then recurses so that A is added under B's
                // copy, reversing the chain.
                RiverRecord beforeRR = new RiverRecord(theirRR.previousRR.square, this);
                recurseDepth++;
                addNextRR(beforeRR);
                
                // add brothers
                if (theirRR.previousRR.nextRRs != null)
                {
                    foreach (RiverRecord rr in theirRR.previousRR.nextRRs)
                    {
                        if (rr.square != square && rr.square != theirRR.previousRR.square)
                        {
                            if (beforeRR.nextRRs == null)
                            {
                                beforeRR.nextRRs = new List<RiverRecord>();
                            }
                            beforeRR.addNextRR(new RiverRecord(rr.square, beforeRR));
                        }
                    }
                }
                
                // add more
                beforeRR.addAllSquaresBefore(theirRR.previousRR); // will recurse
                recurseDepth--;
            }
        }
        
        public void severChildrenIfAllEmpty()
        {
            if (nextRRs == null)
            {
                return;
            }
            bool found = false;
            foreach (RiverRecord rr in nextRRs)
            {
                // Only the direct children are checked. If none of them holds Water or Soggy,
                // including when the list is empty, the list is dropped so populateNextSquares may
                // rebuild it later.
                if (rr.square.hasEffect(WSquare.EffectType.Water) || rr.square.hasEffect(WSquare.EffectType.Soggy))
                {
                    found = true;
                }
            }
            if (!found)
            {
                nextRRs = null;
            }
        }
    }
}

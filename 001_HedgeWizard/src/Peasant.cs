/*
 * Models a walker on the tile grid. Its position loc is in tile units, so truncating it gives the
 * tile it stands on. It follows a list of waypoint entries, picks up resources from its tile and
 * drops them at villages or towers, where food spawns another walker. clone rebinds the waypoints
 * to the matching tiles of another world model, and locationSorter orders walkers by X or Y.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
    public class Peasant
    {
        public class RouteEntry {
            public WSquare square;
            /// <summary>
            /// The counter is shared by every walker and never reset here, so each entry gets a
            /// number distinct from all earlier entries. This is what lets two waypoints on the
            /// same square be told apart.
            /// </summary>
            public static int numCounter = 0;
            public int num = -1;
            public RouteEntry(WSquare square) {
                this.square = square;
                this.num = numCounter++;
            }
        };

        private HedgeWizard main;
        public Vector2 loc;
        public Vector2 walkDirection;
        public WSquare.EffectType carrying;
        public bool girl;

        /// <summary>
        /// Waypoints are looked up by coordinates in savedWorld, so the copy points only at that
        /// model's tiles. The copied entries get fresh numbers, and walkDirection starts at zero.
        /// </summary>
        public Peasant clone(WorldModel savedWorld)
        {
            Peasant newer = new Peasant(loc, main);

            newer.carrying = carrying;
            newer.route = new List<Peasant.RouteEntry>();
            newer.girl = girl;

            for (int b = 0; b < route.Count; b++)
            {
                newer.route.Add(new Peasant.RouteEntry(savedWorld.tiles[route[b].square.x][route[b].square.y]));
            }
            return newer;
        }
        public List<RouteEntry> route = new List<RouteEntry>();

        public Peasant(Vector2 loc, HedgeWizard main)
        {
            this.loc = new Vector2(loc.X, loc.Y);
            this.main = main;
            walkDirection = new Vector2();
            if (util.flipDice(.5))
            {
                girl = true;
            }
        }

        public void AddWaypoint(WSquare square)
        {
            route.Add(new RouteEntry(square));
        }

        /// <summary>
        /// An entry matches on both square and number, and the last match is kept. The entry must
        /// be in the route: with no match the index stays -1 and List.RemoveAt throws.
        /// </summary>
        public void RemoveWaypoint(RouteEntry re)
        {
            int indToRemove = -1;

            for (int a = 0; a < route.Count; a++)
            {
                if (route[a].square == re.square && route[a].num == re.num)
                {
                    indToRemove = a;
                }
            }
            route.RemoveAt(indToRemove);
        }

        public void ClearWaypoints()
        {
            while (route.Count > 0)
            {
                RemoveWaypoint(route[0]);
            }
        }

        /// <summary>
        /// Returns null when the truncated position is off the map. collectResource and
        /// depositResource dereference the result directly, so they expect the walker to be in
        /// bounds.
        /// </summary>
        public WSquare getSquare()
        {
            if (!main.world.inBounds(util.trunc(loc.X), util.trunc(loc.Y)))
            {
                return null;
            }
            else
            {
                return main.world.tiles[util.trunc(loc.X)][util.trunc(loc.Y)];
            }
        }

        public bool collectResource()
        {
            if (getSquare().resource == WSquare.EffectType.None)
            {
                return false;
            }

            // Runs before the square or the wizard changes.
            HedgeWizard.staticMain.saveWorldOptional();
            if (getSquare().resource == WSquare.EffectType.Gold || getSquare().resource == WSquare.EffectType.Food)
            {
                // A walker carries one item at a time. With full hands the gold or food stays on
                // the tile, but the method still returns true.
                if (carrying == WSquare.EffectType.None)
                {
                    carrying = getSquare().resource;
                    getSquare().resource = WSquare.EffectType.None;
                }
            }
            else
            {
                // Any other resource, such as Fire, goes straight to the wizard as one reagent,
                // and the tile is cleared.
                main.wizard.changeReagents(getSquare().resource, 1);
                getSquare().resource = WSquare.EffectType.None;
            }

            return true;
        }

        public void depositResource()
        {
            if (carrying != WSquare.EffectType.None)
            {

                if (carrying == WSquare.EffectType.Food && getSquare().structure == WSquare.StructureType.Village)
                {
                    // The newcomer starts at the tile centre, so tile (3,4) gives (3.5,4.5). Food
                    // counts only at a village and gold only at a tower; any other pairing keeps
                    // the item in hand.
                    Peasant newGuy = new Peasant(new Vector2(getSquare().x + 0.5f, getSquare().y + 0.5f), main);
                    main.world.addPeasant(newGuy);
                    carrying = WSquare.EffectType.None;
                }

                if (carrying == WSquare.EffectType.Gold && getSquare().structure == WSquare.StructureType.Tower)
                {
                    main.loop.setWonString("Hurray - more gold!");
                    carrying = WSquare.EffectType.None;
                }
            }
        }

        public class locationSorter
        {
            public bool onX;
            public bool ascending;

            public locationSorter(bool onX, bool ascending)
            {
                this.onX = onX;
                this.ascending = ascending;
            }

            /// <summary>
            /// The method has the shape of a Comparison&lt;Peasant&gt;, so it can be passed as
            /// sorter.compare to List.Sort. Descending order swaps the operands rather than
            /// negating the result.
            /// </summary>
            public int compare(Peasant a, Peasant b)
            {
                if (onX)
                {
                    if (ascending)
                    {
                        return a.loc.X.CompareTo(b.loc.X);
                    }
                    else
                    {
                        return b.loc.X.CompareTo(a.loc.X);
                    }
                }
                else
                {
                    if (ascending)
                    {
                        return a.loc.Y.CompareTo(b.loc.Y);
                    }
                    else
                    {
                        return b.loc.Y.CompareTo(a.loc.Y);
                    }
                }
            }
        }
    }
}

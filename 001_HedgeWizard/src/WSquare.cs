/*
 * Represents one tile of the world grid: terrain, structure, a river flag, a resource, and a
 * lazily created list of timed effects holding at most one per type. Any real change to terrain,
 * structure, resource or effects sets dirty, which registers the tile with the world graph. Adding
 * or removing an effect is also reported to the game loop. clone makes a detached copy with
 * registration held off while it is filled.
 */
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace HedgeWizard
{
    public class WSquare
    {
        public class SquareEffect {
            
            private double _time = 0;
            public EffectType effect;
            public double time
            {
                get
                {
                    return _time;
                }
                set
                {
                    _time = value;
                }
            }
            public WSquare peasantTarget;
            public SquareEffect(EffectType effect)
            {
                this.effect = effect;
                if (effect == EffectType.Rain)
                {
                    rainMoveDelta = new Vector2();
                }
            }

            public SquareEffect clone()
            {
                SquareEffect newer = new SquareEffect(effect);
                newer.time = time;
                // peasantTarget is copied by reference, so the copy still names the same square
                // object. blowAnimation is not copied at all.
                newer.peasantTarget = peasantTarget;
                newer.rainMoveDelta = new Vector2(rainMoveDelta.X, rainMoveDelta.Y);
                return newer;
            }
            public Vector2 rainMoveDelta;

            public FlyToAnimation blowAnimation = null;
        }
        public enum EffectType { None, Wind, Rain, Earth, Fire, Water, Food, Gold, Zombie, Smoke, Soggy, LastEffect };
        private TerrainType _terrain;
        public TerrainType terrain {
            get {
                return _terrain;
            }
            set {
                // Like structure and resource, only an actual change marks the square dirty, so
                // assigning the same value does nothing.
                if (_terrain != value) {
                    dirty = true;
                }
                _terrain = value;
            }
        }
        private StructureType _structure;
        public StructureType structure
        {
            get
            {
                return _structure;
            }
            set
            {
                if (_structure != value)
                {
                    dirty = true;
                }
                _structure = value;
            }
        }
        public bool riverBed;
        private EffectType _resource;
        public EffectType resource
        {
            get
            {
                return _resource;
            }
            set
            {
                if (_resource != value)
                {
                    dirty = true;
                }
                _resource = value;
            }
        }
        public WSquare clone()
        {
            WSquare newer = new WSquare();
            // Registration with the graph is switched off while fields are copied. This keeps the
            // dirty-marking setters from adding the copy to the graph's dirty list and lets dirty
            // be set to false without tripping the assert. It is switched back on at the end.
            // Effects are copied directly rather than through addEffect, so the loop is not told
            // about them.
            newer.dirtyOnWorldGraph = false;
            newer.dirty = false;
            if (effects != null && effects.Count > 0)
            {
                newer.effects = new List<SquareEffect>();
                foreach (SquareEffect effect in effects)
                {
                    newer.effects.Add(effect.clone());
                }
            }

            // Example: copying Mountain over the default Grass sets dirty on the copy, so a copy
            // can end dirty without being registered.
            newer.terrain = terrain;
            newer.structure = structure;
            newer.riverBed = riverBed;
            newer.resource = resource;
            newer.x = x;
            newer.y = y;
            newer.dirtyOnWorldGraph = true;
            return newer;
        }

        /// <summary>
        /// Holds at most one effect per type: a second request for a type already present returns
        /// false and changes nothing. A new effect is reported to the game loop and marks the
        /// square dirty.
        /// </summary>
        public bool addEffect(EffectType effect)
        {
            if (effects == null)
            {
                effects = new List<SquareEffect>(1);
            }
            foreach (SquareEffect eff in effects)
            {
                if (eff.effect == effect)
                {
                    return false;
                }
            }
            effects.Add(new SquareEffect(effect));
            HedgeWizard.staticMain.loop.updateSquareDicts(this, true, effect);
            dirty = true;
            return true;
        }
        /// <summary>
        /// Removes the first effect of that type, reports it to the loop and marks the square
        /// dirty. With no such effect, nothing happens.
        /// </summary>
        public void removeEffect(EffectType effect)
        {
            SquareEffect removeThis = null;
            if (effects != null)
            {
                foreach (SquareEffect eff in effects)
                {
                    if (eff.effect == effect)
                    {
                        removeThis = eff;
                        dirty = true;
                        break;
                    }
                }
            }
            if (removeThis != null)
            {
                effects.Remove(removeThis);
                HedgeWizard.staticMain.loop.updateSquareDicts(this, false, effect);
            }
        }

        public SquareEffect getEffect(EffectType effect)
        {
            if (effects != null)
            {
                foreach (SquareEffect eff in effects)
                {
                    if (eff.effect == effect)
                    {
                        return eff;
                    }
                }
            }
            return null;
        }
        public bool hasEffect(EffectType effect)
        {
            return !(getEffect(effect) == null);
        }

        public int numEffects()
        {
            if (effects == null)
            {
                return 0;
            }
            return effects.Count;
        }

        /// <summary>
        /// Blocked by mountain, ocean or blank terrain, by fire, or by water unless a bridge stands
        /// there. For example, grass with water and a bridge is passable.
        /// </summary>
        public bool passable()
        {
            if (terrain == TerrainType.Mountain || terrain == TerrainType.Ocean || terrain == TerrainType.Blank || hasEffect(EffectType.Fire) || (hasEffect(EffectType.Water) && structure != StructureType.Bridge))
            {
                return false;
            }
            return true;
        }

        private List<SquareEffect> effects;
        public enum TerrainType { Grass, Mountain, Forest, BurnForest, Ocean, Blank };
        public enum StructureType { None, Village, Tower, Bridge, Altar };

        private bool _dirty = false;
        public bool dirty
        {
            get
            {
                return _dirty;
            }
            set
            {
                // Only the change from clean to dirty registers the square with the world graph,
                // so a square that is already dirty is not added twice.
                if (value != _dirty)
                {
                    _dirty = value;
                    if (dirtyOnWorldGraph)
                    {
                        if (value)
                        {
                            HedgeWizard.staticMain.graph.addDirtyTile(this);
                        }
                    }
                }
                // Setting false is allowed only while registration is off. Otherwise
                // clearDirtyNoListRemove must be used, which clears the flag without touching the
                // graph's list.
                util.assert(value || !dirtyOnWorldGraph, "Call clearDirtyNoListRemove()");
            }
        }

        private bool dirtyOnWorldGraph = true;
        public void clearDirtyNoListRemove()
        {
            _dirty = false;
        }

        public Vector2 center {
            get {
                // Gives the middle of the tile in world units, so square (2,5) gives (2.5,5.5).
                return new Vector2(x + 0.5f, y + 0.5f);
            }
        }
        public int x;
        public int y;
        public int villageNum = -1;

        public override string ToString()
        {
            // Rows print one-based, so y 0 appears as 1. The structure name follows the terrain
            // name with no separator, and each effect is appended in brackets.
            string s = "Square("
                + util.convertToChar(x) + ","
                + (y + 1) + ")-"
                + terrain.ToString()
                + (structure == StructureType.None ? "" : structure.ToString())
                + (riverBed ? "-River" : "");
            if (effects != null)
            {
                foreach (SquareEffect eff in effects)
                {
                    s += "[" + eff.effect.ToString() + "]";
                }
            }
            return s;
        }
    }
}

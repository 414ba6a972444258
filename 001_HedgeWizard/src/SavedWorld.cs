/*
 * Captures a point in play to return to later: a cloned world, the cursor position, the selected
 * walker, a cloned wizard, and the start and target of each wind-blow animation still in flight.
 * restore rebuilds the game from this snapshot through initNewGame and then recreates those winds.
 */
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace HedgeWizard
{
    public class SavedWorld
    {
        private class windBlowRecord
		{
			public Point currentLoc;
			public Point endLoc;
			public windBlowRecord(Point currentLoc, Point endLoc)
			{
				this.currentLoc = new Point(currentLoc.X, currentLoc.Y);
				this.endLoc = new Point(endLoc.X, endLoc.Y);
			}
		}
		public WorldModel world;
		public Vector2 cursorLoc;
		public Peasant mode;
        public Wizard wizard;

		private List<windBlowRecord> windBlows = new List<windBlowRecord>();

        public static int saveDelay = 10000;
		public SavedWorld(HedgeWizard main)
		{
			world = main.world.clone();
			cursorLoc = new Vector2(main.graph.cursorLoc.X, main.graph.cursorLoc.Y);
			
			mode = null;
			// The selected walker is found by index in the live list and mapped to the same index
			// in the clone. If the selection is not one of the walkers, mode stays null.
			for (int a = 0; a < main.world.peasants.Count; a++)
			{
				if (main.world.peasants[a] == main.hud.mode)
				{
					mode = world.peasants[a];
				}
			}

            wizard = main.wizard.clone();

			foreach (Animation b in main.getAniman().animations)
			{
				if (b is FlyToAnimation)
				{
					FlyToAnimation flyer = (FlyToAnimation) b;
					if (flyer.control.HasProperty(WorldGraph.sp_windBlow))
					{
						windBlows.Add(new windBlowRecord(flyer.control.Location, flyer.targetLoc));
					}
				}
			}
		}

		public void restore(HedgeWizard main)
		{
            main.initNewGame(-1, this, HedgeWizard.newGameType.timeJump);

			// The graph's list is replaced only when winds were in flight, and only after the game
			// has been rebuilt from the snapshot.
			if (windBlows.Count > 0)
			{
				main.graph.preCreatedWinds = new List<Control>();
				foreach (windBlowRecord a in windBlows)
				{
					Control windBlow = main.graph.createWindBlowAnimation(a.currentLoc, a.endLoc);
					main.graph.preCreatedWinds.Add(windBlow);
				}
			}
		}
    }
}

/*
 * Holds the player's count of each reagent, indexed by effect type, and casts a spell on a world
 * square by spending one reagent of that type. Casting works through the shared
 * HedgeWizard.staticMain in a fixed order: check the world, save it, change the count, play a
 * sound, set the effect and show the graphic.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;


namespace HedgeWizard
{
	public class Wizard{
		/// <summary>
		/// One count per effect type, from 0 up to LastEffect exclusive, filled by the constructor.
		/// </summary>
		public List<int> reagents = new List<int>();

		/// <summary>
		/// Starts from a new Wizard, whose list already has full length, and overwrites each entry,
		/// so the starting reagents are replaced by this wizard's counts.
		/// </summary>
		public Wizard clone()
		{
			Wizard newW = new Wizard ();
			for (int i = 0; i < reagents.Count; i++)
				newW.reagents [i] = reagents [i];
			return newW;
		}

		/// <summary>
		/// HedgeWizard.staticMain and its startingReagents must exist before any Wizard is created.
		/// </summary>
		public Wizard()
		{
			for (int i = 0; i < (int)WSquare.EffectType.LastEffect; i++)
				reagents.Add(0);
			foreach (var keyval in HedgeWizard.staticMain.startingReagents)
				changeReagents(keyval.Key,HedgeWizard.staticMain.startingReagents[keyval.Key]);
		}
		/// <summary>
		/// Returns false and changes nothing for zero or for a removal larger than the count. With
		/// 2 held, -3 fails and -2 leaves 0.
		/// </summary>
		public bool changeReagents(WSquare.EffectType reagent, int num)
		{
			if (num < 0 && -1 * num > reagents [(int)reagent]) // only allow going negative if you have the ingredients
				return false;
			if (num == 0)
				return false; // we don't need to be here
			reagents [(int)reagent] += num;
			return true;
		}
		public int getReagents(WSquare.EffectType reagent)
		{
			return reagents [(int)reagent];
		}

		public static bool isValidSpell(WSquare.EffectType spell)
		{
			switch (spell)
			{
			case WSquare.EffectType.Wind:
			case WSquare.EffectType.Rain:
			case WSquare.EffectType.Earth:
			case WSquare.EffectType.Fire:
				return true;
			default:
				return false;
			}
		}
		public string getSound(WSquare.EffectType spell, WSquare preSquare)
		{
			switch (spell)
			{
				case WSquare.EffectType.Fire:
					return "Burn";
				case WSquare.EffectType.Rain:
					return "Flood";
				case WSquare.EffectType.Wind:
					return "Blow";
				case WSquare.EffectType.Earth:
					if (preSquare.terrain==WSquare.TerrainType.Mountain)
						return "Sink";
					else
						return "Rise";
				default:
					util.assert(false, "Should not be calling me with that");
					return "Rise";
			}
		}
		public void castSpell(WSquare.EffectType spell, WSquare square)
		{
			// If the square already has rain, the spell moves to the first neighbour, left, right,
			// above or below, where rain can be set. With none, it stays on the square and
			// canSetEffect decides.
			if (spell==WSquare.EffectType.Rain && square.hasEffect(WSquare.EffectType.Rain))
			{
				int squareX=square.x;
				int squareY=square.y;
				if (HedgeWizard.staticMain.world.canSetRain(squareX-1, squareY))
					square=HedgeWizard.staticMain.world.getSquare(squareX-1, squareY);
				else
					if (HedgeWizard.staticMain.world.canSetRain(squareX+1, squareY))
					square=HedgeWizard.staticMain.world.getSquare(squareX+1, squareY);
				else
					if (HedgeWizard.staticMain.world.canSetRain(squareX, squareY-1))
					square=HedgeWizard.staticMain.world.getSquare(squareX, squareY-1);
				else
					if (HedgeWizard.staticMain.world.canSetRain(squareX, squareY+1))
					square=HedgeWizard.staticMain.world.getSquare(squareX, squareY+1);
			}
			if (HedgeWizard.staticMain.world.canSetEffect(spell,square.x, square.y) && getReagents(spell)>0)
			{
				// The world is saved before anything changes, so the snapshot holds the state from
				// before the cast.
				HedgeWizard.staticMain.saveWorld();
				changeReagents(spell,-1);
				// The sound is chosen before setEffect, so Earth picks Sink or Rise from the
				// terrain before the cast.
				HedgeWizard.staticMain.sounds.ensureSound(getSound(spell,square)).playNew (false);
				HedgeWizard.staticMain.world.setEffect(spell, square.x, square.y);
				HedgeWizard.staticMain.graph.spellCastGraphic(spell,square);
			}
		}
	}
}

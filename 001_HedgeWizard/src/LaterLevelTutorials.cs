/*
 * Level-specific tutorials built on Tutorial. Each constructor sets a narration key and adds
 * helper popups to the inherited popups list. These are callouts placed on grid squares or
 * structures, or text along the bottom of the screen, and some constructors also turn on
 * waypoints. The update overrides hide or move popups based on the live game state, then call
 * base.update so the shared tutorial logic still runs. The getAchievements overrides read the
 * global HedgeWizard.staticMain world and wizard when called, checking particular squares, unused
 * spell counts and remaining zombies. Each returns AchRecord entries whose third argument is the
 * pass condition.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace HedgeWizard {
    /// <summary>
    /// Bit layout: plain values sit in the low six bits, and two marker bits sit above them.
    /// </summary>
    public enum ImageNameComponent {
        Empty        = 0,
        River        = 1,
        RiverDry     = 2,
        Fire         = 3,
        Disabled     = 4,
        /// <summary>
        /// (1&lt;&lt;6)-1 is 63, a mask over the low six bits, so River through Disabled (1 to 4)
        /// all fall inside it.
        /// </summary>
        StringsComponent = (1<<6)-1,
        /// <summary>
        /// 64 and the 128 below lie outside the 63 mask, so either can be ORed onto a plain value
        /// without changing it; River|EndOfString is 65, and masking with 63 gives 1 again.
        /// </summary>
        EndOfString  = 1<<6,
        SecondDashIndex = 1<<7
    }

	/// <summary>
	/// Tutorial that points out a fire spell at grid 19,14 and explains what fire does on forest.
	/// </summary>
	public class TutorialHoliday : Tutorial {
        HelperPopupCallout fireSpell;

		public TutorialHoliday( WorldModel world ) {
			narration = "tut_holiday";

            fireSpell = new HelperPopupCallout( "Fire Spell", 19, 14, 10400 );
            // The update override below hides this callout once square T15 has no resource left.
            fireSpell.duration = -1;
            fireSpell.phaseLocked = false;
            popups.Add( fireSpell );

            HelperPopup bottomMessage = new HelperPopupBottomText( "Fire spells will start a fire when cast on a forest" , 24000 );
            bottomMessage.duration = 15000;
            bottomMessage.phaseLocked = false;
            popups.Add( bottomMessage );
		}

        public override List<AchRecord> getAchievements() {
            var achv = new List<AchRecord>();
            // Checked against the current global world when called, so the result reflects the
            // board at that moment.
            var counterburn = new AchRecord( "Counterburn", "Save the tower with water", HedgeWizard.staticMain.world.getSquare("L", 15).hasEffect( WSquare.EffectType.Water ));
			achv.Add(counterburn);


            // Adds the unused counts of three spell types. For example, one each of Fire, Rain and
            // Wind left gives 1+1+1 = 3 and passes, while 1+1+0 = 2 fails.
            int numSpellsUnused = AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Fire )
                                + AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Rain )
                                + AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Wind );
            var spellMiser = new AchRecord( "Spell miser", "Use only one spell", numSpellsUnused >= 3);
			achv.Add(spellMiser);

            return achv;
        }

        public override void update(HedgeWizard main, GameTime time) {
            // This runs on every update, before the base logic.
            if( fireSpell.isShown() && main.world.getSquare( "T", 15 ).resource == WSquare.EffectType.None ) {
                fireSpell.hide( main.graph );
            }
            base.update(main, time);
        }
    }

	/// <summary>
	/// Tutorial that labels several zombie hordes and the village and tower the zombies head for.
	/// </summary>
	public class TutorialLiveFire : Tutorial {
		public TutorialLiveFire( WorldModel world ) {
			narration = "tut_livefire";

            HelperPopupCallout horde1 = new HelperPopupCallout( "Zombie Horde", 6, 8, 6200 );
            // The four horde labels are drawn without a connector line to their square.
            horde1.showConnectorLine = false;
            popups.Add( horde1 );

            HelperPopupCallout hordeA = new HelperPopupCallout( "Zombie Horde", 25, 7, 6500 );
            hordeA.showConnectorLine = false;
            popups.Add( hordeA );

            HelperPopupCallout horde2 = new HelperPopupCallout( "Another Zombie Horde", 10, 5, 6800 );
            horde2.showConnectorLine = false;
            popups.Add( horde2 );

            HelperPopupCallout hordeB = new HelperPopupCallout( "Yet Another Zombie Horde", 10, 18, 7100 );
            hordeB.showConnectorLine = false;
            popups.Add( hordeB );

            // These two callouts find their target by structure type in the world passed in, not
            // by fixed coordinates.
            HelperPopup villageCallout = new HelperPopupCallout( "Brains", WSquare.StructureType.Village, world, 13500 );
            popups.Add( villageCallout );
			
            HelperPopup towerCallout = new HelperPopupCallout( "Brains?", WSquare.StructureType.Tower, world, 14300 );
            popups.Add( towerCallout );
			
            HelperPopup bottomText = new HelperPopupBottomText( "Zombies move towards the closest village or tower" , 30000);
            bottomText.phaseLocked = false;
            bottomText.duration = -1;
            popups.Add( bottomText );
		}

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();
            bool zombieAtVillage = false;

            // Scans column P, rows 6 to 10 inclusive; a zombie on any one of them sets the flag.
            for (int y = 6; y <= 10; y++)
                if (HedgeWizard.staticMain.world.getSquare("P", y).hasEffect(WSquare.EffectType.Zombie))
                    zombieAtVillage = true;
            // This and "Brains!" use opposite values of the same flag, so exactly one of the two
            // is earned.
            var villageSavior = new AchRecord( "Village Savior", "Leave no zombies access to the\nvillage", !zombieAtVillage);
			achv.Add(villageSavior);

            var brains = new AchRecord( "Brains!", "Finish just before the village is\neaten", zombieAtVillage);
			achv.Add(brains);

            return achv;
        }
	}
	
	public class TutorialArmies : Tutorial {
		public TutorialArmies( WorldModel world ) {
			narration = "tut_armies";

            
            // This is the only popup here that sets a duration (3000) but keeps the default
            // phaseLocked.
            HelperPopup bottomText = new HelperPopupBottomText( "Ha ha - flaming loggers" , 11300 );
            bottomText.duration = 3000;
            popups.Add( bottomText );
		}

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();

            // Passes when at least one wind spell is still unused.
            var spellMiser = new AchRecord( "Spell Miser", "Leave a wind spell unused",  AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Wind) > 0);
			achv.Add(spellMiser);

            // Passes when square X16 has water on it.
            var tower = new AchRecord( "Tower Protector", "Stop the zombies' advance\non the tower", HedgeWizard.staticMain.world.getSquare("X", 16).hasEffect( WSquare.EffectType.Water ) );
			achv.Add(tower);

            return achv;
        }
	}
	
	public class TutorialBreezes : Tutorial {
		
		public TutorialBreezes( WorldModel world ) {
			narration = "tut_breezes";
		}

        // returns true if there exists rain cells within the specified range. Uses end-inclusive.
        bool containsBadRain( string col, int start, int end ) {
            for( int row=start; row<=end; row++ ) 
                if( HedgeWizard.staticMain.world.getSquare( col, row ).hasEffect( WSquare.EffectType.Rain ) ) { 
                    return true;
                }
            return false;
        }
        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();
            var spellMiser = new AchRecord( "Spell Miser", "Leave a wind spell unused",  AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Wind) > 0);
			achv.Add(spellMiser);

            // Checks an uneven area that grows from row 1 in columns M to P down to rows 3 to 5 in
            // R and S. For example, rain at Q1 does not count because column Q starts at row 2.
            // The || chain stops at the first column that has rain.
            var towerProtector = new AchRecord( "Tower Protector", "Leave no water threatening\nthe tower", !(
                   containsBadRain("M", 1, 4)
                || containsBadRain("N", 1, 5)
                || containsBadRain("O", 1, 5)
                || containsBadRain("P", 1, 5)
                || containsBadRain("Q", 2, 5)
                || containsBadRain("R", 3, 5)
                || containsBadRain("S", 3, 5)
                ) );
			achv.Add(towerProtector);
			
            return achv;
        }
    }

	public class TutorialCombat : Tutorial {
        HelperPopupCallout foodCallout;

		public TutorialCombat( WorldModel world ) {
			narration = "tut_combat";

            // Unlike the tutorials above, this callout is anchored to the WSquare at Z12 from the
            // world passed in.
            foodCallout = new HelperPopupCallout( "Food", world.getSquare("Z",12), 5400 );
            foodCallout.duration = -1;
            foodCallout.phaseLocked = false;
            popups.Add( foodCallout );

            HelperPopup bottomFood = new HelperPopupBottomText( "Bring food to the village to get another peasant" , 10000);
            popups.Add( bottomFood );
			
            HelperPopup bottomText = new HelperPopupBottomText( "When peasants and zombies collide, they are both destroyed" , 21000);
            bottomText.phaseLocked = false;
            popups.Add( bottomText );
		}
		
        public override void update(HedgeWizard main, GameTime time) {
            // Hides the food callout as soon as the HUD's current mode reports that it is carrying
            // food.
            if( foodCallout.isShown() && main.hud.mode.carrying == WSquare.EffectType.Food ) {
                foodCallout.hide( main.graph );
            }
            base.update(main, time);
        }

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();
			
			int numZombies = AchRecord.getNumEffectsInWorld( HedgeWizard.staticMain.world, WSquare.EffectType.Zombie );
			// Passes when seven or fewer zombies remain anywhere in the world.
			var zombieSlayer = new AchRecord( "Zombie Slayer", "Kill six zombies", numZombies <= 7 );
			achv.Add(zombieSlayer);


			// Passes only if squares X11, X12 and X13 are all still forest terrain.
			var noBurn = new AchRecord( "Forest Protector", "Do not burn the forest below\nthe village", HedgeWizard.staticMain.world.getSquare("X", 11).terrain == WSquare.TerrainType.Forest 
                && HedgeWizard.staticMain.world.getSquare("X", 12).terrain == WSquare.TerrainType.Forest 
                && HedgeWizard.staticMain.world.getSquare("X", 13).terrain == WSquare.TerrainType.Forest );
			achv.Add(noBurn);

            return achv;
        }
    }

	public class TutorialRelay : Tutorial {
        /// <summary>
        /// The update override moves this callout to follow the peasant the player is not
        /// controlling.
        /// </summary>
        HelperPopupCallout peasantCallout = null;
        HelperPopup switchPeasant;

		public TutorialRelay( WorldModel world ) {
			narration = "tut_relay";

            peasantCallout = new HelperPopupCallout( "Uncontrolled Peasant!", 7, 14 , 6200);
            peasantCallout.duration = -1;
            peasantCallout.phaseLocked = false;
            popups.Add( peasantCallout );

            switchPeasant = new HelperPopupBottomText( "Switch the peasant you control with the d-pad" , 20700);
            switchPeasant.phaseLocked = false;
            switchPeasant.duration = -1;
            popups.Add( switchPeasant );
		}

        public override void update(HedgeWizard main, GameTime time) {
            Peasant otherPeasant = null;
			// Keeps the last peasant in the list that is not the HUD's current mode. With two
			// peasants, that is the uncontrolled one.
			foreach( var peasant in main.world.peasants ) {
                if( peasant != main.hud.mode )
                    otherPeasant = peasant;
            }
            // With no other peasant, hide is called on every update.
            if( otherPeasant == null ) {
                peasantCallout.hide( main.graph );
            } else if( peasantCallout.x != otherPeasant.getSquare().x || peasantCallout.y != otherPeasant.getSquare().y ) {
                peasantCallout.x = otherPeasant.getSquare().x;
                peasantCallout.y = otherPeasant.getSquare().y;
                peasantCallout.hide( main.graph );
                peasantCallout.show( main.graph );

                // Once the callout has moved, the d-pad hint is dismissed as well.
                if( switchPeasant.isShown() ) {
                    switchPeasant.hide( main.graph );
                }
            }
            base.update(main, time);
        }
    }

	public class TutorialWaypoints : Tutorial {
        HelperPopup bumperHelper;

		public TutorialWaypoints( WorldModel world ) {
			narration = "tut_waypoints";

            // Lets peasants be given standing routes in this level; the update below watches for
            // the first one.
            allowWaypoints = true;
            popups.Add( (bumperHelper = new HelperPopupBottomText( "Issue standing move orders with the bumpers", 19500 ) ) );
            bumperHelper.phaseLocked = false;
            bumperHelper.duration = -1;
		}

        public override void update(HedgeWizard main, GameTime time) {
            if( bumperHelper.isShown() ) {
                foreach( var peasant in main.world.peasants ) {
                   // Hides the hint once any peasant has at least one route entry; break stops the
                   // scan at the first one found.
                   if( peasant.route.Count > 0 ) {
                       bumperHelper.hide( main.graph );
                       break;
                   }
                }
            }

            base.update(main, time);
        }

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();

            // Either an unused Rain spell or an unused Earth spell is enough to pass.
            var tipToeWizard = new AchRecord( "Tiptoe Wizard", "Leave one spell unusued", AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Rain) >= 1 || AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Earth) >= 1);
            achv.Add(tipToeWizard);
            return achv;
        }
    }
	
	public class TutorialWaterLevel : Tutorial {
		public TutorialWaterLevel( WorldModel world ) {
			narration = "tut_waterLevel";

            HelperPopup bottomText = new HelperPopupBottomText( "More rainclouds make rivers fill faster" , 18500);
            bottomText.phaseLocked = false;
            bottomText.duration = -1;
            popups.Add( bottomText );
		}
	}
	
	public class TutorialGeneralWizard : Tutorial {
		public TutorialGeneralWizard( WorldModel world ) {
			narration = "tut_generalwizard";
			// Turns on waypoints without adding any helper popups.
			allowWaypoints = true;
		}

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();
            // The three counts are read once and then shared by the two spell-based achievements
            // below.
            int numSpellsUnusedFood = AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Food );
            int numSpellsUnusedFire = AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Fire );
            int numSpellsUnusedWind = AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Wind );


			int numZombies = AchRecord.getNumEffectsInWorld( HedgeWizard.staticMain.world, WSquare.EffectType.Zombie );
			// Passes when three or fewer zombies remain.
			var zombieSlayer = new AchRecord( "Completionist", "Kill eight zombies", numZombies <= 3 );
			achv.Add(zombieSlayer);

            // For example, Food 2, Fire 2 and Wind 1 unused passes, but Food 1 fails no matter
            // what the other counts are.
            var specialWizard = new AchRecord( "Special Ops", "Use only one sheep", numSpellsUnusedFood >= 2 && numSpellsUnusedFire >= 2 && numSpellsUnusedWind >= 1);
			achv.Add(specialWizard);

            // The fire count is not checked here: Food 3 and Wind 1 unused passes with any number
            // of fire spells used.
            var pyromaniac = new AchRecord( "Pyromaniac", "Use only fire spells", numSpellsUnusedFood >= 3 && numSpellsUnusedWind >= 1);
			achv.Add(pyromaniac);

            return achv;
        }
    }

	public class TutorialInvaders : Tutorial {
		public TutorialInvaders( WorldModel world ) {
			narration = "tut_invaders";
		}

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();
			
			int numZombies = AchRecord.getNumEffectsInWorld( HedgeWizard.staticMain.world, WSquare.EffectType.Zombie );
			// Passes only when no zombies remain at all.
			var zombieSlayer = new AchRecord( "Zombie Master", "Kill all the zombies", numZombies == 0 );
			achv.Add(zombieSlayer);

            return achv;
        }
	}

	public class TutorialSurfs : Tutorial {
		public TutorialSurfs( WorldModel world ) {
			narration = "tut_surfs";

            HelperPopup bottomText = new HelperPopupBottomText( "Press start to pause and cast spells" , 20000);
            bottomText.phaseLocked = false;
            // Shown at 20000, with its duration set to 10000.
            bottomText.duration = 10000;
            popups.Add( bottomText );
		}
	}

	public class TutorialRoadblock : Tutorial {
		public TutorialRoadblock( WorldModel world ) {
			narration = "tut_roadblock";

            // Keeps the duration and phaseLocked that the HelperPopupBottomText constructor sets,
            // unlike the hint that follows it.
            HelperPopup earthHint = new HelperPopupBottomText( "Earth spells can block rivers" , 5300);
            popups.Add( earthHint );

            HelperPopup bottomText = new HelperPopupBottomText( "Control how fast rivers fill by blocking them" , 20000);
            bottomText.phaseLocked = false;
            bottomText.duration = -1;
            popups.Add( bottomText );
		}
	}
  
    public class TutorialTinyIslands : Tutorial {
		public TutorialTinyIslands( WorldModel world ) {
			narration = "tut_tinyislands";
			allowWaypoints = true;

            HelperPopup bottomText = new HelperPopupBottomText( "Remember: Earth spells can turn oceans into land" , 16000);
            bottomText.phaseLocked = false;
            popups.Add( bottomText );


		}

        public override List<AchRecord> getAchievements() {
			var achv = new List<AchRecord>();

            // Created as not done and marked done only if the spell check below passes.
            var spellMiser = new AchRecord( "Spell miser", "Don't use two winds and\nan earth", false);
            // Needs at least two wind spells and at least one earth spell still unused.
            if( AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Wind) >= 2
             && AchRecord.getNumUnusedSpells( HedgeWizard.staticMain.world, HedgeWizard.staticMain.wizard, WSquare.EffectType.Earth) >= 1 )
			    spellMiser.done = true;
			achv.Add(spellMiser);

			// Passes when square I14 has water on it.
			var tower = new AchRecord( "Water Mage", "Save the tower with water",HedgeWizard.staticMain.world.getSquare("I", 14).hasEffect( WSquare.EffectType.Water ));
			achv.Add(tower);

            return achv;
        }
	}
}

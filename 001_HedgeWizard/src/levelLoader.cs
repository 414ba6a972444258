/*
 * Builds a level's world from content files: a list of level base names loaded through the content
 * manager, a per-level text file of key:value metadata, and a comma-separated grid whose cells
 * hold underscore-separated square codes. loadLevelFilesNames must run first, because every other
 * method reads the ContentManager and name list it stores. Levels are numbered from 1, so level n
 * maps to entry n - 1 of the list and to files named after that entry with ".txt" and ".csv" under
 * the content root. LoadLevel reads the metadata and sizes the grid in one pass. It then builds
 * every square in a second pass through generateSquare, which applies each code to a new WSquare
 * and stores it in the world.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace HedgeWizard
{
    class LevelLoader
    {
        public static List<string> levelFileNames = null;

        static ContentManager Content;

        public static void loadLevelFilesNames(ContentManager content)
        {
            Content = content;
            
            util.assert(levelFileNames == null, "This should never be called more than once");
            levelFileNames = content.Load<List<string>>("levels");
        }

        /// <summary>
        /// With 5 names in the list, levels 1 to 5 return true and level 6 returns false.
        /// </summary>
        public static bool levelExists(int level)
        {
            return level <= levelFileNames.Count;
        }

        public static string getLevelMetdataFN(int level)
        {
            return System.IO.Path.Combine(Content.RootDirectory, levelFileNames[level - 1] + ".txt");
        }

        public static string getLevelDataFN(int level)
        {
            return System.IO.Path.Combine(Content.RootDirectory, levelFileNames[level - 1] + ".csv");
        }

        public static string getLevelTitle(int level)
        {
            System.IO.StreamReader fileStream = null;
            try
            {
                fileStream = new System.IO.StreamReader(getLevelMetdataFN(level));
                string text;
                while ((text = fileStream.ReadLine()) != null)
                {
                    // Only the text between the first and second colon is kept, so "title:A:B"
                    // yields "A". The key is matched case-insensitively, but the value keeps its
                    // spacing, and lines with no colon are skipped.
                    string[] parts = text.Split(':');
                    if (parts.Length > 1)
                    {
                        switch (parts[0].ToLower())
                        {
                            case "title":
                                fileStream.Close();
                                // The first title line wins here, and null comes back if the file
                                // has none; the finally block closes the reader on every path.
                                return parts[1];
                        }
                    }
                }
            }
            finally 
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            
            return null;
        }

        // returns level size
        public static Vector2 LoadLevel(WorldModel world, int level, ref string title, ref string message)
        {
                // Returns the grid width and height in squares, and sets the world's title, save
                // times and tutorial from the metadata.
                string line = "";

                System.IO.StreamReader fileStream = null;

                string tutorial = null;

                fileStream = new System.IO.StreamReader(getLevelMetdataFN(level));
                while ((line = fileStream.ReadLine()) != null)
                {
                    string[] parts = line.Split(':');
                    if (parts.Length > 1)
                    {
                        switch (parts[0].ToLower())
                        {
                            case "title":
                                // Unlike in getLevelTitle, each later title or tutorial line
                                // overwrites the earlier one, so the last one wins.
                                world.title = parts[1];
                                break;
                            case "tutorial":
                                tutorial = parts[1];
                                break;
                            case "savetimes":
                                // Each comma-separated number adds one save time, so
                                // "savetimes:30,60" adds two; a non-numeric entry makes
                                // Convert.ToInt32 throw.
                                foreach (string count in parts[1].Split(','))
                                {
                                    world.saveTimes.Add(new WorldModel.customSaveTime(Convert.ToInt32(count)));
                                }
                                break;
                        }
                    }
                }
                fileStream.Close();
                
                fileStream = new System.IO.StreamReader(getLevelDataFN(level));
                // first pass, determine the size of the level
                int height = 0;
                // The first pass only measures: height counts every line, including blank ones,
                // and maxWidth is the largest cell count of any row.
                int maxWidth = 0;
                while ((line = fileStream.ReadLine()) != null)
                {
                    string[] items= line.Split(',');
                    if (items.Length > maxWidth)
                        maxWidth = items.Length;
                    height++;
                }
                fileStream.Close();
                
                // second pass, make squares
                int y = 0;
                // The second pass pads short rows with empty cells, which become grass, so the
                // world is a full rectangle. For example, rows "f,m" and "o" give a 2 by 2 grid
                // with grass at (1, 1).
                fileStream = new System.IO.StreamReader(getLevelDataFN(level));
                for (int row = 0; row < height; row++)
                {
                    line = fileStream.ReadLine();                    
                    string [] items = line.Split(',');
                    for (int x = 0; x < items.Length; x++)
                    {
                        generateSquare(world, items[x], x, y);
                    }
                    for (int x = items.Length; x < maxWidth; x++)
                    {
                        generateSquare(world, "", x, y);
                    }
                    y++;
                }
                fileStream.Close();
                
                // The tutorial is looked up only after the metadata file is closed and all squares
                // are set in the world.
                if (tutorial != null)
                {
                    world.tutorial = Tutorial.getTutorial(tutorial, world);
                }
                
                return new Vector2(maxWidth, height);
        }
        
        private static void generateSquare(WorldModel world, string items, int x, int y)
        {
            // Codes are applied left to right on one square, so a later terrain code overrides an
            // earlier one ("f_m" ends as mountain). Codes for different fields combine, so "r_B"
            // gives a riverbed with a bridge.
            WSquare square = new WSquare();
            
            string[] parts = items.Split('_');
            foreach (string item in parts)
            {
                switch (item)
                {
                    // An empty cell splits into one empty code, which sets grass.
                    case "":
                        square.terrain = WSquare.TerrainType.Grass;
                        break;
                    case "f":
                        square.terrain = WSquare.TerrainType.Forest;
                        break;
                    case "m":
                        square.terrain = WSquare.TerrainType.Mountain;
                        break;
                    case "o":
                        square.terrain = WSquare.TerrainType.Ocean;
                        break;
                    case "b":
                        square.terrain = WSquare.TerrainType.Blank;
                        break;
                    case "r":
                        square.riverBed = true;
                        break;
                    case "T":
                        square.structure = WSquare.StructureType.Tower;
                        break;
                    case "V":
                        square.structure = WSquare.StructureType.Village;
                        // A bare "V" marks a village with number -1, distinct from the numbered
                        // villages 1 to 3.
                        square.villageNum = -1;
                        break;
                    case "V1":
                        square.structure = WSquare.StructureType.Village;
                        square.villageNum = 1;
                        break;
                    case "V2":
                        square.structure = WSquare.StructureType.Village;
                        square.villageNum = 2;
                        break;
                    case "V3":
                        square.structure = WSquare.StructureType.Village;
                        square.villageNum = 3;
                        break;
                    case "B":
                        square.structure = WSquare.StructureType.Bridge;
                        break;
                    case "A":
                        square.structure = WSquare.StructureType.Altar;
                        break;
                    case "RR":
                        square.resource = WSquare.EffectType.Rain;
                        break;
                    case "RW":
                        square.resource = WSquare.EffectType.Wind;
                        break;
                    case "RF":
                        square.resource = WSquare.EffectType.Fire;
                        break;
                    case "RE":
                        square.resource = WSquare.EffectType.Earth;
                        break;
                    case "RP":
                        square.resource = WSquare.EffectType.Food;
                        break;
                    case "RG":
                        square.resource = WSquare.EffectType.Gold;
                        break;
                    case "PP":
                        // The peasant is placed at the centre of the cell and added to the world,
                        // not to the square.
                        Peasant p = new Peasant(new Microsoft.Xna.Framework.Vector2(x + 0.5f, y + 0.5f), world.main);
                        world.addPeasant(p);
                        break;
                    case "aF":
                        square.addEffect(WSquare.EffectType.Fire);
                        break;
                    case "aR":
                        square.addEffect(WSquare.EffectType.Rain);
                        break;

                    case "aP":        
                        square.addEffect(WSquare.EffectType.Zombie);
                        break;

                    case "ws":
                        // If several cells carry "ws", the last one in reading order wins, since
                        // rows are read top to bottom and cells left to right.
                        world.wizardStartSquare = square;
                        break;
                    default:
                        // Codes are case-sensitive; an unknown code hits the assertion but
                        // otherwise leaves the square untouched.
                        util.assert(false, "Don't know how to handle attribute: " + item);
                        break;
                }
            }
            
            // The square is stored only after all of its codes are applied.
            world.setSquare(x, y, square);
        }
    }
}

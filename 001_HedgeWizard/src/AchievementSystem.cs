using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;


namespace HedgeWizard {
	public class AchievementRecord {
		public int highestLevel = -1;
        public List<int> skippedLevels;


        public delegate void loadCallbackFn();
        public loadCallbackFn loadCallback;

        public static string achievementsFilename = "achievements.txt";
        public bool deferLoad = true;
        public int numLoads;

        public int numSaves;
        bool needToSave = false;

        private void createOrMergeBlankSkippedLevel() {
            if( skippedLevels == null || highestLevel == -1 ) {
                skippedLevels = new List<int>();
            } else {
                for( int i=0; i<skippedLevels.Count; i++)
                    if( skippedLevels[i] > highestLevel ) {
                        skippedLevels.RemoveAt(i);
                        i--;
                    }
            }
        }

        // Returns -1 on failure
		int getSavedHighestLevel( StorageContainer sc ) {
            try {
                if( !sc.FileExists(achievementsFilename) ) {
                    // startup conditions: we haven't saved before

                    // Merge the stored skippedLevels list with the current skippedLevels list, it's possible we loaded from a secondary hardware device
                    createOrMergeBlankSkippedLevel();

                    if( highestLevel == -1)
                        return 0; // no file means we've never beaten any levels; if we failed to load the file, we should translate to this, too.
                    else
                        return highestLevel; // this may be true if we failed to load from a secondary hardware device, in which case we should leave highestLevel unchanged.
                }
				
                // Load highest level from storage device
                using( Stream stream = sc.OpenFile(achievementsFilename, FileMode.Open) ) {
                    using( StreamReader reader = new StreamReader(stream) ) {
                        // Read highest level completed
                        string highestLevelString = reader.ReadLine();  
                        
                        int lastHighestLevel = Convert.ToInt32( highestLevelString );

                        // Read skipped levels
                        List<int> savedSkippedLevels = new List<int>();
                        var skippedLevelsString = reader.ReadLine();
                        foreach( var str in skippedLevelsString.Split(',') )
                            if( str.Length > 0 )
                                savedSkippedLevels.Add( Convert.ToInt32(str) );

                        if( skippedLevels == null ) {
                            skippedLevels = savedSkippedLevels;
                        } else {
                            // Merge the stored skippedLevels list with the current skippedLevels list, it's possible we loaded from a secondary hardware device
                            int lastHighest,  highest;
                            List<int> lastSkipped, skipped;
                            if( highestLevel < lastHighestLevel ) {
                                lastHighest = highestLevel;
                                highest = lastHighestLevel;
                                lastSkipped = skippedLevels;
                                skipped = savedSkippedLevels;
                            } else {
                                lastHighest = lastHighestLevel;
                                highest = highestLevel;
                                lastSkipped = savedSkippedLevels;
                                skipped = skippedLevels;
                            }

                            skippedLevels = new List<int>();
                            for( int i=0; i<=lastHighest; i++ ) {      // e.g., if skipped on one, need to have skipped on both devices to remain within the skipped list
                                if( lastSkipped.Contains(i) && skipped.Contains(i) )
                                    skippedLevels.Add( i );
                            }
                            for( int i=lastHighest+1; i<=highest; i++ ) {  // e.g., if skipped on one and not attempted on the other, consider it a skipped level
                                if( skipped.Contains(i) )
                                    skippedLevels.Add( i );
                            }
                        }
                    
                        if( lastHighestLevel > highestLevel ) 
                            return lastHighestLevel; // File was from a secondary hardware device
                        return highestLevel;
                    }
				}
            } catch {
                return -1;
            }

        }

        // Loads and merges the files on the storage device into our in-memory representation
        public void Load() {           
            if( !allowSaving )
                return;
            
            if( HedgeWizard.staticMain.saveFileDevice == null || !HedgeWizard.staticMain.saveFileDevice.IsConnected ) {
                HedgeWizard.staticMain.ensureStorageDeviceSelected();
                return;
            }
            
            StorageContainer sc = null;
            try {
				numLoads++;
                
                // gets exclusive open on the device and opens it's file.
                IAsyncResult result = HedgeWizard.staticMain.saveFileDevice.BeginOpenContainer( "HedgeWizard", null, null );
                result.AsyncWaitHandle.WaitOne();
                
                sc = HedgeWizard.staticMain.saveFileDevice.EndOpenContainer( result );
                result.AsyncWaitHandle.Close();


                // Load the high-score information 
                int savedHighestLevel = getSavedHighestLevel( sc );
                if( savedHighestLevel == -1 ) {
                    // We failed to load the save file. Maybe it's corrupted?
                    savedHighestLevel = 0;
                    createOrMergeBlankSkippedLevel();

                    util.assert( false, "Failed to load the current highest level" );
                }
                highestLevel = savedHighestLevel;

                
				
                // Close the wrapper object; the device remains open, and the user is not prompted in the future.
                sc.Dispose();

                HedgeWizard.staticMain.showDeviceAccessInfoPopup( "Loading for " + HedgeWizard.staticMain.sanitizedLastProfileName + " from " + HedgeWizard.staticMain.lastDeviceName );
                if( loadCallback != null ) {
                    loadCallback();
                    loadCallback = null;
                }
            } catch( Exception ) {
                if( sc != null ) {
                    sc.Dispose();
                    sc = null;
                }
                highestLevel = -1;
                HedgeWizard.staticMain.saveFileDevice = null;
            }
        }

        public void Save() {
            if( !allowSaving )
                return;

            if( HedgeWizard.staticMain.saveFileDevice == null || !HedgeWizard.staticMain.saveFileDevice.IsConnected ) {
                HedgeWizard.staticMain.ensureStorageDeviceSelected();
                return;
            }

			numSaves++;
			
            StorageContainer sc = null;
            try {
                // gets exclusive open on the device and opens it's file.
                IAsyncResult result = HedgeWizard.staticMain.saveFileDevice.BeginOpenContainer( "HedgeWizard", null, null );
                result.AsyncWaitHandle.WaitOne();
                
                sc = HedgeWizard.staticMain.saveFileDevice.EndOpenContainer( result );
                result.AsyncWaitHandle.Close();
                
                using( Stream stream = sc.OpenFile(achievementsFilename, FileMode.Create) ) {
                    using( StreamWriter writer = new StreamWriter(stream) ) {
                        // Store highest level completed
                        writer.WriteLine( highestLevel.ToString() );
                        
                        // skippedLevels. We want to create a list of values separated by commas (must be able to cast to int)
                        if( skippedLevels != null && skippedLevels.Count > 0 ) {
                            for( int i=0; i<skippedLevels.Count; i++ )
                                writer.Write( skippedLevels[i] + ((i<(skippedLevels.Count-1))?",":"") );
                        }
						writer.WriteLine(""); // end 'skippedLevels'
                        
                        writer.Close(); // ensure we've successfully written
                    }
                }
                
                // Close the wrapper object; the device remains open, and the user is not prompted in the future.
                sc.Dispose();

                needToSave = false;
            } catch {
                if( sc != null ) {
                    sc.Dispose();
                    sc = null;
                }
                needToSave = true;
                HedgeWizard.staticMain.saveFileDevice = null;
            }
        }

        // Don't save, clamp to highestLevel was beaten on the all the devices
        public void recordLevel( int level ) {
            // Clear the level out of the list of skipped levels, if it's there
            if( skippedLevels != null && skippedLevels.Contains(level) ) {
                needToSave = true;
                skippedLevels.Remove( level );
            }

            if( level > highestLevel ) {
                needToSave = true;
                highestLevel = level;
            }
        }
        
        public void recordLevelSkip( int level ) {
            if( skippedLevels != null && !skippedLevels.Contains(level) ) {
                skippedLevels.Add( level );
                skippedLevels.Sort();
                needToSave = true;
            }
        }
        

        bool _allowSaving = true;


        // Save high scores only when this is true. Defaults on.
        public bool allowSaving { 
            set {
                _allowSaving = value;
                if( value == false ) {
                    deferLoad = false;
                }
            }
            get { return _allowSaving; }
        }

        public void update() {
            if( highestLevel == -1 && !deferLoad ) {
                Load();
            }

            if( needToSave ) {
                Save();
            }
        }
	}
}

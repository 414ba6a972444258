/*
 * Drives XACT audio through an engine settings file, plus background and tutorial wave banks and
 * sound banks loaded by the constructor. Sounds are created lazily as SoundRecords keyed by cue
 * name, and categories are cached lazily from the engine. A fade is one categoryFadeRecord per
 * category, whose currPercent moves toward 0 or 1. Starting a new fade on a category replaces the
 * old record but keeps its sound names and current level, so a reversed fade carries on from where
 * it was. Each update advances the engine and every loaded sound, then steps the fades. At the end
 * of a fade-out it pauses or stops the sounds; during a fade-in it starts or resumes them. Finally
 * it sets each listed category's volume to modifier × overallVolume × category volume × fade
 * level.
 */
namespace HedgeWizard
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using System;
    using System.Collections.Generic;

    public class SoundManager
    {
        /// <summary>
        /// Declared first, so it is initialized before the presets below read it. The presets keep
        /// the value it had then, and update multiplies it in again on every frame.
        /// </summary>
        private static float vol_modifier = 1f;
        public static float vol_EffectsStandard = 1f * vol_modifier;
        public static float vol_EffectsQuiet = 0.4f * vol_modifier;
        public static float vol_Music = 1f;
        public static float vol_MusicStandard = (1f * vol_modifier) * vol_Music;
        public static float vol_MusicIntro = (0.3f * vol_modifier) * vol_Music;
        public static float vol_MusicQuiet = (0.3f * vol_modifier) * vol_Music;
        public static float vol_Tutorial = 1f * vol_modifier;
        /// <summary>
        /// Cue names used as keys into loadedSounds. The start screen and paused cues share the
        /// same name.
        /// </summary>
        public static string snd_startScreen = "paused";
        public static string snd_paused = "paused";
        public static string snd_unpaused = "unpaused";
        public static string snd_intro = "intro";
        public static string snd_won = "won";
        public static string snd_lost = "lost";
        public static string snd_ending = "endingMusic";
        public static string snd_endingIntro = "endingMusic-intro";
        public static string snd_sheep = "sheep";
        public static int num_sheep = 4;
        public static string snd_zombie = "zombie";
        public static int num_zombie = 5;
        public static string snd_gold = "gold";
        /// <summary>
        /// Receives the exception message each time SoundRecord fails to get a cue for playback.
        /// </summary>
        public static List<string> playNewExceptions = new List<string>();
        public static string soundLoc = @"Content\Sounds\";
        /// <summary>
        /// Default fade length in milliseconds, used by the shorter fade overloads.
        /// </summary>
        private static int crossFadeTime = 400;
        public static string sndCat_Music = "Music";
        public static string sndCat_Effects = "SoundEffects";
        /// <summary>
        /// Only these categories get a volume in update. Each one must have an entry in
        /// categoryVolumes, or getCategoryVolume throws KeyNotFoundException.
        /// </summary>
        private static string[] categoryNames = new string[] { sndCat_Music, "paused", "unpaused", "Tutorials", sndCat_Effects, "IntroMusic" };
        /// <summary>
        /// Holds at most one record per category, because both fade methods remove the existing
        /// record before adding a new one.
        /// </summary>
        private List<categoryFadeRecord> fades = new List<categoryFadeRecord>();
        public HedgeWizard main;
        public float overallVolume = 1f;
        public Dictionary<string, SoundRecord> loadedSounds = new Dictionary<string, SoundRecord>();
        private Dictionary<string, AudioCategory> m_audioCategories = new Dictionary<string, AudioCategory>();
        private AudioEngine engine;
        private Dictionary<string, float> categoryVolumes;
        private List<WaveBank> waveBanks;
        private List<SoundBank> soundBanks;

        private categoryFadeRecord getFade(string categoryName)
        {
            for (int i = 0; i < fades.Count; i++)
            {
                if (fades[i].categoryName == categoryName)
                {
                    return fades[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Drops every record that names soundName, including all other sounds merged into the same
        /// record. It returns whether anything was removed. A category with no record goes back to
        /// full level on the next update.
        /// </summary>
        public bool removeAllFadeRecords(string soundName)
        {
            List<categoryFadeRecord> list = new List<categoryFadeRecord>();
            foreach (categoryFadeRecord record in this.fades)
            {
                if (record.soundNames.Contains(soundName))
                {
                    list.Add(record);
                }
            }
            foreach (categoryFadeRecord record in list)
            {
                this.fades.Remove(record);
            }
            return (list.Count > 0);
        }

        public void fadeOutCategory(string categoryName, string soundName, bool pauseWhenDone)
        {
            this.fadeOutCategory(categoryName, soundName, pauseWhenDone, 1f);
        }

        public void fadeOutCategory(string categoryName, string soundName, bool pauseWhenDone, float startAtPercent)
        {
            this.fadeOutCategory(categoryName, soundName, pauseWhenDone, startAtPercent, crossFadeTime);
        }

        public void fadeOutCategory(string categoryName, string soundName, bool pauseWhenDone, float startAtPercent, int fadeTime)
        {
            // The new fade-out inherits the sound names of any running fade on this category, so
            // those sounds are also paused or stopped when it ends. It starts from the old
            // record's level if there was one, otherwise from startAtPercent. For example, a
            // fade-in reversed at 0.6 with the 400 ms default reaches 0 after 240 ms.
            categoryFadeRecord item = new categoryFadeRecord(categoryName, soundName, -1, fadeTime, pauseWhenDone, false);
            categoryFadeRecord fade = getFade(categoryName);
            if (fade != null)
            {
                foreach (string str in fade.soundNames)
                {
                    if (!item.soundNames.Contains(str))
                    {
                        item.soundNames.Add(str);
                    }
                }
                this.fades.Remove(fade);
            }
            this.fades.Add(item);
            if (fade == null)
            {
                item.currPercent = startAtPercent;
            }
            else
            {
                item.currPercent = fade.currPercent;
            }
            item.sign = -1;
            item.pauseWhenDone = pauseWhenDone;
        }

        public void fadeInCategory(string categoryName, string soundName, bool loop, bool startFromPause)
        {
            this.fadeInCategory(categoryName, soundName, loop, startFromPause, 0f);
        }

        public void fadeInCategory(string categoryName, string soundName, bool loop, bool startFromPause, float startAtPercent)
        {
            this.fadeInCategory(categoryName, soundName, loop, startFromPause, startAtPercent, crossFadeTime);
        }

        public void fadeInCategory(string categoryName, string soundName, bool loop, bool startFromPause, float startAtPercent, int fadeTime)
        {
            // The fade-in starts from 0 by default. Sound names merged from an earlier fade are
            // also started or resumed while it runs. loop only applies to sounds that update has
            // to start from nothing.
            categoryFadeRecord item = new categoryFadeRecord(categoryName, soundName, 1, fadeTime, false, loop);
            categoryFadeRecord fade = getFade(categoryName);
            if (fade != null)
            {
                foreach (string str in fade.soundNames)
                {
                    if (!item.soundNames.Contains(str))
                    {
                        item.soundNames.Add(str);
                    }
                }
                this.fades.Remove(fade);
            }
            this.fades.Add(item);
            if (fade == null)
            {
                item.currPercent = startAtPercent;
            }
            else
            {
                item.currPercent = fade.currPercent;
            }
            item.sign = 1;
        }

        private void initCategoryVolumes()
        {
            this.categoryVolumes = new Dictionary<string, float>();
            this.categoryVolumes[sndCat_Music] = vol_MusicStandard;
            this.categoryVolumes["Tutorials"] = vol_Tutorial;
            this.categoryVolumes["paused"] = vol_MusicStandard;
            this.categoryVolumes["unpaused"] = vol_MusicStandard;
            this.categoryVolumes[sndCat_Effects] = vol_EffectsStandard;
            this.categoryVolumes["IntroMusic"] = vol_MusicIntro;
        }

        /// <summary>
        /// Takes effect on the next update, which is the only place volumes reach the engine. Any
        /// name is stored, but only the names in categoryNames are applied.
        /// </summary>
        public void setCategoryVolume(string categoryName, float volume)
        {
            this.categoryVolumes[categoryName] = volume;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that was never set.
        /// </summary>
        private float getCategoryVolume(string categoryName)
        {
            return this.categoryVolumes[categoryName];
        }

        /// <summary>
        /// Sets music together with the paused and unpaused categories. The tutorial, effect and
        /// intro volumes stay as they are.
        /// </summary>
        public void setMusicVolume(float value)
        {
            this.setCategoryVolume(sndCat_Music, value);
            this.setCategoryVolume("paused", value);
            this.setCategoryVolume("unpaused", value);
        }

        public void update(GameTime gameTime)
        {
            // The engine updates first, then the sound records (which handle chaining, delays and
            // loops), then the fades.
            this.engine.Update();
            foreach (SoundRecord record in this.loadedSounds.Values)
            {
                record.update(gameTime);
            }
            for (int i = 0; i < this.fades.Count; i++)
            {
                categoryFadeRecord fadeRecord = this.fades[i];
                // Step size is the elapsed time divided by fadeTime, signed by direction. With 16
                // ms frames and a 400 ms fade, each step is 0.04, so a full swing takes 25 frames.
                float amount = ((float)(gameTime.ElapsedGameTime.TotalMilliseconds / fadeRecord.fadeTime)) * fadeRecord.sign;
                fadeRecord.currPercent += amount;
                if (fadeRecord.sign < 0)
                {
                    // pauseWhenDone pauses only the first instance of each sound; otherwise every
                    // instance is stopped. After RemoveAt, i is decremented so the next record is
                    // not skipped. With the record gone, the volume pass below uses a fade level
                    // of 1 for this category.
                    if (fadeRecord.currPercent <= 0f)
                    {
                        if (fadeRecord.pauseWhenDone)
                        {
                            foreach (string soundName in fadeRecord.soundNames)
                            {
                                if (this.ensureSound(soundName).instances.Count > 0)
                                {
                                    this.ensureSound(soundName).instances[0].cue.Pause();
                                }
                            }
                        }
                        else
                        {
                            foreach (string soundName in fadeRecord.soundNames)
                            {
                                this.ensureSound(soundName).stopAll();
                            }
                        }
                        this.fades.RemoveAt(i);
                        i--;
                    }
                }
                else
                {
                    // A fade-in that reaches 1 is removed, but the loop below still uses the local
                    // record for this frame, so its sounds are serviced on the last step too.
                    if (fadeRecord.currPercent >= 1f)
                    {
                        this.fades.RemoveAt(i);
                        i--;
                    }
                    // On every frame of a fade-in, a sound whose instances are all paused is
                    // resumed, and a sound with no instances gets a new one. A sound that ends
                    // mid-fade is therefore started again.
                    foreach (string soundName in fadeRecord.soundNames)
                    {
                        if (this.ensureSound(soundName).instances.Count > 0)
                        {
                            if (this.ensureSound(soundName).isPaused())
                            {
                                this.ensureSound(soundName).unpauseAll();
                            }
                        }
                        else
                        {
                            this.ensureSound(soundName).playNew(fadeRecord.loopOnStart);
                        }
                    }
                }
            }
            // Example: Music at 1 with overallVolume 1 and a fade at 0.5 gives 0.5; IntroMusic at
            // 0.3 with the same fade gives 0.15.
            foreach (string categoryName in categoryNames)
            {
                AudioCategory category = this.getCategory(categoryName);
                categoryFadeRecord fade = getFade(categoryName);
                float fadePercent = 1f;
                if (fade != null)
                {
                    fadePercent = fade.currPercent;
                }
                category.SetVolume(((vol_modifier * this.overallVolume) * this.getCategoryVolume(categoryName)) * fadePercent);
            }
        }

        /// <summary>
        /// Stops every instance and clears all fades, so every category is back at full level on
        /// the next update.
        /// </summary>
        public void stopAllSounds()
        {
            foreach (SoundRecord record in this.loadedSounds.Values)
            {
                record.stopAll();
            }
            this.fades.Clear();
        }

        /// <summary>
        /// Creates a record on first request even if no bank has that cue, and returns the same
        /// record on later calls.
        /// </summary>
        public SoundRecord ensureSound(string name)
        {
            if (!this.loadedSounds.ContainsKey(name))
            {
                this.loadedSounds[name] = new SoundRecord(this.main, name, this.soundBanks);
            }
            return this.loadedSounds[name];
        }

        /// <summary>
        /// Asks the engine for each category once, then reuses the cached object.
        /// </summary>
        private AudioCategory getCategory(string categoryName)
        {
            if (!this.m_audioCategories.ContainsKey(categoryName))
            {
                this.m_audioCategories[categoryName] = this.engine.GetCategory(categoryName);
            }
            return this.m_audioCategories[categoryName];
        }

        /// <summary>
        /// Every path is relative to soundLoc. initCategoryVolumes must run before the first
        /// update, which reads those volumes.
        /// </summary>
        public SoundManager(HedgeWizard main)
        {
            this.main = main;
            this.engine = new AudioEngine(soundLoc + @"HWSound.xgs");
            this.waveBanks = new List<WaveBank>();
            this.soundBanks = new List<SoundBank>();
            this.waveBanks.Add(new WaveBank(this.engine, soundLoc + @"Background.xwb"));
            this.waveBanks.Add(new WaveBank(this.engine, soundLoc + @"Tutorials.xwb"));
            this.soundBanks.Add(new SoundBank(this.engine, soundLoc + @"Background.xsb"));
            this.soundBanks.Add(new SoundBank(this.engine, soundLoc + @"Tutorials.xsb"));
            this.initCategoryVolumes();
        }

        /// <summary>
        /// Fade state for one category: currPercent is the level from 0 to 1, sign is +1 for in and
        /// -1 for out, and fadeTime is the milliseconds for a full swing.
        /// </summary>
        private class categoryFadeRecord
        {
            public float fadeTime;
            public float currPercent;
            public List<string> soundNames;
            public string categoryName;
            public int sign;
            public bool pauseWhenDone;
            public bool loopOnStart;

            public categoryFadeRecord(string categoryName, string soundName, int sign, float fadeTime, bool pauseWhenDone, bool loopOnStart)
            {
                this.fadeTime = fadeTime;
                this.currPercent = 0f;
                this.sign = sign;
                this.soundNames = new List<string>();
                this.soundNames.Add(soundName);
                this.categoryName = categoryName;
                this.pauseWhenDone = pauseWhenDone;
                this.loopOnStart = loopOnStart;
            }

            /// <summary>
            /// Debug text listing the sound names, the direction and the current level.
            /// </summary>
            public override string ToString()
            {
                string str = "(";
                foreach (string soundName in this.soundNames)
                {
                    str = str + soundName + ", ";
                }
                return (str + "): sign=" + this.sign + ", currPercent=" + util.fDbl(this.currPercent));
            }
        }
    }
}

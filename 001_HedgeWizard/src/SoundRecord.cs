/*
 * Wraps one named XACT cue. The constructor probes every sound bank for the name and keeps the
 * last bank that returns a cue; each play then gets a fresh Cue wrapped in a SoundRecordInstance.
 * An instance stays in the list until update finds its cue stopped. At that point any chained
 * record is played and the instance is dropped. Each instance counts down its own start delay in
 * milliseconds. A looping instance asks its parent for a new cue once its own has stopped.
 */
namespace HedgeWizard
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using System;
    using System.Collections.Generic;

    public class SoundRecord
    {
        public string name;
        public List<SoundRecordInstance> instances = new List<SoundRecordInstance>();
        public SoundRecord chainTo;
        /// <summary>
        /// Stays null if no bank had the cue. getSRI then fails inside its try block and logs the
        /// message.
        /// </summary>
        private SoundBank bank;

        public SoundRecord(HedgeWizard main, string name, List<SoundBank> soundBanks)
        {
            this.name = name;
            foreach (SoundBank bank in soundBanks)
            {
                Cue cue = null;
                try
                {
                    // GetCue failures are swallowed so probing continues through the remaining
                    // banks. The probe cue is only used to find the bank and is disposed at once.
                    cue = bank.GetCue(name);
                }
                catch { }

                if (cue != null)
                {
                    this.bank = bank;
                    cue.Dispose();
                }
            }
        }

        public void playNew(bool loop)
        {
            this.playNew(loop, 0);
        }

        /// <summary>
        /// Returns null and logs the message if no cue can be obtained. The instance joins the list
        /// before it is started, so a delayed instance already counts for isPaused and for the
        /// instance checks in SoundManager.
        /// </summary>
        private SoundRecordInstance getSRI(bool loop, SoundRecord chainTo, bool loopChainedSound)
        {
            Cue cue = null;
            try
            {
                cue = this.bank.GetCue(this.name);
            }
            catch (Exception ex)
            {
                SoundManager.playNewExceptions.Add(ex.Message);
                return null;
            }
            SoundRecordInstance instance = new SoundRecordInstance(this, cue, chainTo, loop);
            this.instances.Add(instance);
            instance.chainTo = chainTo;
            instance.loop = loop;
            instance.loopChainedSound = loopChainedSound;
            return instance;
        }

        /// <summary>
        /// delay is in milliseconds. 0 plays at once; any other value is counted down in the
        /// instance's Update.
        /// </summary>
        public void playNew(bool loop, int delay)
        {
            SoundRecordInstance sri = this.getSRI(loop, null, false);
            if (sri == null)
            {
                return;
            }
            if (delay == 0)
            {
                sri.cue.Play();
            }
            else
            {
                sri.setDelay(delay);
            }
        }

        /// <summary>
        /// The chained play never loops itself. Once it stops, update plays chainTo, looping it if
        /// loopChainedSound is set.
        /// </summary>
        public void playNew(SoundRecord chainTo, bool loopChainedSound)
        {
            SoundRecordInstance sri = this.getSRI(false, chainTo, loopChainedSound);
            if (sri == null)
            {
                return;
            }
            sri.cue.Play();
        }

        public bool isPlaying()
        {
            foreach (SoundRecordInstance instance in this.instances)
            {
                if (instance.cue.IsPlaying)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when every instance is paused, so an empty list returns true. SoundManager
        /// checks the instance count before relying on this.
        /// </summary>
        public bool isPaused()
        {
            bool allPaused = true;
            foreach (SoundRecordInstance instance in this.instances)
            {
                allPaused = allPaused && instance.cue.IsPaused;
            }
            return allPaused;
        }

        public void stopAll()
        {
            this.stopAll(false);
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. Stopped instances leave the list here,
        /// so update never sees them and their chains never run. removeFades reaches SoundManager
        /// through the static staticMain to drop every fade record that names this sound.
        /// </summary>
        public void stopAll(bool removeFades)
        {
            for (int i = this.instances.Count - 1; i >= 0; i--)
            {
                this.instances[i].cue.Stop(AudioStopOptions.Immediate);
                this.instances.RemoveAt(i);
            }
            if (removeFades)
            {
                HedgeWizard.staticMain.sounds.removeAllFadeRecords(this.name);
            }
        }

        public void pauseAll()
        {
            for (int i = this.instances.Count - 1; i >= 0; i--)
            {
                this.instances[i].cue.Pause();
            }
        }

        public void unpauseAll()
        {
            for (int i = this.instances.Count - 1; i >= 0; i--)
            {
                this.instances[i].cue.Resume();
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt is safe. A looping instance whose cue has stopped adds its
        /// replacement at the end of the list, above i, so the replacement is not visited in this
        /// pass; the stopped instance is removed just after.
        /// </summary>
        public void update(GameTime time)
        {
            for (int i = this.instances.Count - 1; i >= 0; i--)
            {
                this.instances[i].Update(time);
                if (this.instances[i].cue.IsStopped)
                {
                    if (this.instances[i].chainTo != null)
                    {
                        this.instances[i].chainTo.playNew(this.instances[i].loopChainedSound);
                    }
                    this.instances.RemoveAt(i);
                }
            }
        }

        public class SoundRecordInstance
        {
            public Cue cue;
            public SoundRecord chainTo;
            public bool loopChainedSound;
            public bool loop;
            private SoundRecord parent;
            private double delay;
            private bool delayedStart;

            public SoundRecordInstance(SoundRecord parent, Cue cue, SoundRecord chainTo, bool loop)
            {
                this.cue = cue;
                this.chainTo = chainTo;
                this.loop = loop;
                this.parent = parent;
            }

            public void setDelay(int delay)
            {
                this.delay = delay;
                this.delayedStart = true;
            }

            /// <summary>
            /// A null time skips the countdown. For example, setDelay(300) with 16 ms frames
            /// reaches zero or below on frame 19, at 304 ms.
            /// </summary>
            public void Update(GameTime time)
            {
                if (this.delayedStart == true && time != null)
                {
                    this.delay -= time.ElapsedGameTime.TotalMilliseconds;
                }
                // A loop is continued with a new cue through the parent, not by replaying this
                // one, and this instance is then removed by SoundRecord.update.
                if (this.loop && this.cue.IsStopped)
                {
                    this.parent.playNew(this.loop);
                }
                if (this.delayedStart && (this.delay <= 0.0))
                {
                    this.cue.Play();
                    this.delayedStart = false;
                    this.delay = 0.0;
                }
            }
        }
    }
}

namespace HedgeWizard
{
    using GUISystem;
    using Microsoft.Xna.Framework;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Adds and removes are queued and only applied at the start of Update or Destroy. This lets
    /// animations add or remove others while the manager is looping over the list.
    /// </summary>
    public class AnimationManager
    {
        private const int db_memory = 100;
        public List<Animation> animations = new List<Animation>();
        private List<Animation> animationsToAdd = new List<Animation>();
        private List<Animation> animationsToRemove = new List<Animation>();
        public int[] db_animCount = new int[db_memory];
        private int db_currAnimLoc;

        public bool isRunning(Animation animation)
        {
            // An animation added since the last Update is not in the list yet, so it reports false
            // until then.
            return (this.animations.Contains(animation) && !this.animationsToRemove.Contains(animation));
        }

        public void addAnimation(Animation animation)
        {
            this.animationsToAdd.Add(animation);
            // The back-reference is set at once, but the animation does not run until the next
            // Update applies the queue.
            animation.animan = this;
        }

        public void removeAnimation(Animation animation)
        {
            // Duplicates are ignored so that Destroy and removeEvent run only once per removal.
            if (!this.animationsToRemove.Contains(animation))
            {
                this.animationsToRemove.Add(animation);
            }
        }

        public void removeAnimations(Control control)
        {
            foreach (Animation animation in this.animations)
            {
                if (animation.control == control)
                {
                    this.removeAnimation(animation);
                }
            }
            foreach (Animation animation in this.animationsToAdd)
            {
                if (animation.control == control)
                {
                    this.removeAnimation(animation);
                }
            }
        }

        /// <summary>
        /// Takes effect immediately and skips Destroy and removeEvent. It must not be called from
        /// inside Update's loop, because changing a List during foreach throws.
        /// </summary>
        public void removeAnimationNoFinish(Animation animation)
        {
            this.animationsToAdd.Remove(animation);
            this.animations.Remove(animation);
        }

        public List<Animation> getAnimations(Control control)
        {
            List<Animation> list = new List<Animation>();
            foreach (Animation animation in this.animations)
            {
                if (animation.control == control)
                {
                    list.Add(animation);
                }
            }
            return list;
        }

        public int getAnimationCount(Control control)
        {
            int count = 0;
            foreach (Animation animation in this.animations)
            {
                if (animation.control == control)
                {
                    count++;
                }
            }
            return count;
        }

        public Animation getFirstAnimation(Control control)
        {
            foreach (Animation animation in this.animations)
            {
                if (animation.control == control)
                {
                    return animation;
                }
            }
            return null;
        }

        public void Destroy(bool keepCurrentState)
        {
            // Flush the queues first so that pending adds are finished as well. Pending removes
            // are destroyed without firing removeEvent.
            this.processAddAndRemove(true);
            foreach (Animation animation in this.animations)
            {
                animation.Finish(keepCurrentState);
                animation.Destroy();
            }
        }

        private void processAddAndRemove(bool destroying)
        {
            // Repeats because Destroy or removeEvent may queue further adds or removes.
            while (this.animationsToAdd.Count > 0 || this.animationsToRemove.Count > 0)
            {
                foreach (Animation animation in this.animationsToAdd)
                {
                    this.animations.Add(animation);
                }
                this.animationsToAdd.Clear();
                for (int i = 0; i < this.animationsToRemove.Count; i++)
                {
                    Animation animation = this.animationsToRemove[i];
                    this.animations.Remove(animation);
                    animation.Destroy();
                    if (!destroying && (animation.removeEvent != null))
                    {
                        animation.removeEvent();
                    }
                }
                this.animationsToRemove.Clear();
            }
        }

        public void Update(GameTime time, bool runOnlyGamePauseAnims)
        {
            this.processAddAndRemove(false);
            foreach (Animation animation in this.animations)
            {
                if ((!runOnlyGamePauseAnims || animation.runDuringGamePause) && !animation.paused)
                {
                    // Any overshoot past zero is dropped. For example, a 30 ms delay with 16.7 ms
                    // frames leaves 13.3 ms, then -3.4 ms, and Update first runs on the third
                    // frame.
                    if (animation.remainingStartDelay > 0.0)
                    {
                        animation.remainingStartDelay -= time.ElapsedGameTime.TotalMilliseconds;
                    }
                    else
                    {
                        animation.Update(time);
                    }
                }
            }
            // Ring buffer holding the animation counts of the last 100 updates. The write index
            // wraps to 0.
            this.db_animCount[this.db_currAnimLoc] = this.animations.Count;
            this.db_currAnimLoc++;
            if (this.db_currAnimLoc >= db_memory)
            {
                this.db_currAnimLoc = 0;
            }
        }
    }
}

/*
 * Base class for timed GUI animations, paired with a set of static easing curves. Each animation
 * holds the control it animates, the AnimationManager that owns it, pause state and a start delay.
 * The curves map a 0..1 progress value to a 0..1 output. Subclasses must override Update and
 * Reset, because the base versions only assert. isRunning defers to the manager, so an animation
 * that is not attached to one reports false.
 */
namespace HedgeWizard
{
    using GUISystem;
    using Microsoft.Xna.Framework;
    using System;

    public class Animation
    {
        public static ControlProperty anim_v2dPos = ControlProperties.RegisterProperty("anim_v2dpos");
        /// <summary>
        /// Preset fade durations in quick, slow and emphasis pairs. In each pair the fade-out is
        /// longer than the fade-in.
        /// </summary>
        public static int t_FadeInQuick = 250;
        public static int t_FadeOutQuick = 500;
        public static int t_FadeInSlow = 500;
        public static int t_FadeOutSlow = 750;
        public static int t_FadeInEmphasis = 1000;
        public static int t_FadeOutEmphasis = 1500;
        public Control control;
        public AnimationManager animan;
        public bool runDuringGamePause;
        private bool _paused;
        public double remainingStartDelay;
        public animationRemovedFn removeEvent;
        /// <summary>
        /// Every curve here maps 0 to 0 and 1 to 1. Exponents above 1 start slowly and speed up,
        /// and exponents below 1 start fast and level off; for example, the squared curve turns 0.5
        /// into 0.25.
        /// </summary>
        public static float linearFadeCurve(float percentDone)
        {
            return percentDone;
        }

        public static float squaredFadeCurve(float percentDone)
        {
            return percentDone * percentDone;
        }

        /// <summary>
        /// Fourth power, so 0.5 becomes 0.0625, and the output stays near zero for most of the
        /// fade.
        /// </summary>
        public static float quadFadeCurve(float percentDone)
        {
            return (float)Math.Pow((double)percentDone, 4);
        }

        public static float tinyPowerFadeCurve(float percentDone)
        {
            return (float)Math.Pow((double)percentDone, 1.3);
        }

        public static float tinyRootFadeCurve(float percentDone)
        {
            return (float)Math.Pow((double)percentDone, 0.80);
        }

        /// <summary>
        /// Weights the squared curve by (1 - p) and the square root by p, so it begins as flat as
        /// the square and ends as flat as the root. At 0.5 it gives 0.5*0.25 + 0.5*0.707 ≈ 0.48.
        /// </summary>
        public static float tinySoftStartEnd(float percentDone)
        {
            return (((1f - percentDone) * squaredFadeCurve(percentDone)) + (percentDone * squareRootFadeCurve(percentDone)));
        }

        public static float squareRootFadeCurve(float percentDone)
        {
            return (float)Math.Sqrt((double)percentDone);
        }

        public static float quadRootFadeCurve(float percentDone)
        {
            return (float)Math.Pow((double)percentDone, 0.25);
        }

        /// <summary>
        /// Blends linear and square root the same way: at 0.5 it gives 0.5*0.5 + 0.5*0.707 ≈ 0.60,
        /// so it runs ahead of linear through the middle and still reaches exactly 1 at p = 1.
        /// </summary>
        public static float pillowFadeCurve(float percentDone)
        {
            return ((1f - percentDone) * linearFadeCurve(percentDone)) + (percentDone * squareRootFadeCurve(percentDone));
        }

        public bool paused
        {
            get
            {
                return this._paused;
            }
            set
            {
                this._paused = value;
            }
        }

        public virtual void Update(GameTime time)
        {
            util.assert(false, "This must be overriden on the base class.");
        }

        public virtual void Destroy()
        {
        }

        public virtual void Finish(bool keepCurrentState)
        {
        }

        public virtual void Reset()
        {
            util.assert(false, "Animations must explicitly support reset");
        }

        /// <summary>
        /// Asks the manager instead of keeping its own flag, so the answer reflects whether the
        /// manager currently holds this animation.
        /// </summary>
        public bool isRunning()
        {
            if (this.animan == null)
            {
                return false;
            }
            return this.animan.isRunning(this);
        }

        public virtual Control getOnScreenControl()
        {
            util.assert(false, "This animation does not support getting the on screen control");
            return this.control;
        }

        /// <summary>
        /// Signature of the callback stored in removeEvent.
        /// </summary>
        public delegate void animationRemovedFn();

        /// <summary>
        /// Shape shared by the fade curves above, so a subclass can store any of them as its easing
        /// function.
        /// </summary>
        public delegate float amountDoneFn(float percentdone);
    }
}

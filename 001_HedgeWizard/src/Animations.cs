/*
 * Frame-driven animations for GUISystem controls: alpha fades, fade-and-drift, straight flights,
 * timed waits, scaling around an anchor, sinusoidal floating, circling children around a point,
 * and cycling through numbered image frames. Each class adds GameTime's elapsed milliseconds in
 * Update, and most of them call their own Finish and then animan.removeAnimation when their time
 * runs out. ChainedAnimation runs a list of these one after another. It hands each child to animan
 * in turn and points the child's removeEvent back at itself, and it can pause between children and
 * loop. Sub-pixel positions and original alphas are stored as control properties, so rounding to
 * integer Points does not build up from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GUISystem;

namespace HedgeWizard
{
    /// <summary>
    /// Fades a control's StandardColor alpha between zero and the alpha it had at Reset, and can do
    /// the same for its whole child tree. Progress is elapsed time over duration, passed through
    /// fadeCurveFn. For Out the curve is inverted. Both runs an In fade, then switches itself to
    /// Out and restarts the clock.
    /// </summary>
    public class StandardColorFadeAnimation: Animation
    {
        public enum fadeType
        {
            In,
            Out,
            Both
        };

        /// <summary>
        /// Stores each control's reference alpha as a 0..1 fraction, so every frame scales from
        /// that value and not from the alpha the previous frame already reduced.
        /// </summary>
        static ControlProperty scfa_originalFade = ControlProperties.RegisterProperty("scfa_originalFade");

        /// <summary>
        /// Length of one fade in milliseconds. Both uses this length for each of its two halves.
        /// </summary>
        public double duration;
        private double totalElapsedTime;
        /// <summary>
        /// When true, finishing a non-In fade detaches the control from its parent instead of
        /// leaving it fully transparent.
        /// </summary>
        public bool removeWhenDone = true;

        private bool done;
        public fadeType fade;

        /// <summary>
        /// Maps elapsed progress to the alpha multiplier. It is also read in Update for every frame
        /// after the first.
        /// </summary>
        public amountDoneFn fadeCurveFn = s_fadeCurveInDefault;
        private static amountDoneFn s_fadeCurveInDefault = Animation.squaredFadeCurve;

        /// <summary>
        /// Set only by the four-argument constructor. When true, the stored alpha and every fade
        /// step recurse through ChildControls at every depth.
        /// </summary>
        private bool applyToChildren;

        public StandardColorFadeAnimation(Control image, double duration, fadeType fade) 
        {
            this.control = image;
            this.duration = duration;
            this.fade = fade;

            Reset();
        }

        public StandardColorFadeAnimation(Control image, double duration, fadeType fade, bool applyToChildren)
        {
            this.control = image;
            this.duration = duration;
            this.fade = fade;
            this.applyToChildren = applyToChildren;

            Reset();
        }

        private void setStandardColor(Single percent)
        {
            setStandardColor(control, percent);
        }

        /// <summary>
        /// Writes percent times the stored reference fraction. For example, an original A of 200 is
        /// stored as 200/255, about 0.784, so percent 0.5 passes about 0.39. populateAlphaData must
        /// already have run on the same tree, because this reads scfa_originalFade for each control
        /// it visits.
        /// </summary>
        private void setStandardColor(Control parent, Single percent)
        {
            parent.StandardColor = util.SetColorAlpha(parent.StandardColor, percent * parent.GetProperty<float>(scfa_originalFade));

            if (applyToChildren)
            {
                foreach (Control child in parent.ChildControls)
                {
                    setStandardColor(child, percent);
                }
            }
        }

        /// <summary>
        /// Runs from the constructor and again when Both switches to Out. It records the reference
        /// alphas first, then snaps the control to its starting state: transparent for In or Both,
        /// full reference alpha for Out.
        /// </summary>
        public override void Reset()
        {
            totalElapsedTime = 0;

            // Must come before setStandardColor, which multiplies by the fraction stored here.
            populateAlphaData(control);

            // 'remember' the original image alpha value
            if (fade == fadeType.In || fade == fadeType.Both) 
                setStandardColor(0.0f);
            else
                setStandardColor(1.0f);

            // Re-arms Update after a previous Finish.
            done = false;
        }

        /// <summary>
        /// Fraction of duration elapsed. It is not clamped, so it can go slightly past 1 on the
        /// last frame. The setter moves the clock to a chosen point.
        /// </summary>
        public Single amountDone
        {
            get
            {
                return Convert.ToSingle(totalElapsedTime / duration);
            }
            set
            {
                totalElapsedTime = duration * value;
            }
        }

        /// <summary>
        /// For Out the current alpha is always the reference. For In or Both, a control that is
        /// already at A = 0 would get a reference of 0 and never appear, so 1.0 is stored instead.
        /// For example, A = 0 stores 1.0, while A = 128 stores about 0.502.
        /// </summary>
        private void populateAlphaData(Control parent)
        {
            if (fade == fadeType.Out || parent.StandardColor.A != 0)
                parent.SetProperty<float>(scfa_originalFade, parent.StandardColor.A / 255.0f);
            else
                parent.SetProperty<float>(scfa_originalFade, 1.0f);

            if (applyToChildren)
            {
                foreach (Control child in parent.ChildControls)
                {
                    populateAlphaData(child);
                }
            }
        }


        /// <summary>
        /// Once done is set, the animation stays frozen until Reset.
        /// </summary>
        public override void Update(GameTime time)
        {
            if (done)
                return;

            totalElapsedTime += time.ElapsedGameTime.TotalMilliseconds;

            // The test is strict, so a frame landing exactly on duration is still drawn at
            // amountDone 1. When time passes duration, Both becomes Out and Reset zeroes the clock
            // and restores full alpha; the same frame then falls through and draws the first Out
            // step.
            if (totalElapsedTime > duration)
            {
                if (fade == fadeType.Both)
                {
                    // swap to fading out
                    fade = fadeType.Out;
                    Reset();
                }
                else
                {
                    Finish(false);
                    animan.removeAnimation(this);
                    return;
                }
            }

           // For Out the curve value is subtracted from 1, so alpha falls from the reference
           // toward zero as time passes.
           Single currentFade = fadeCurveFn(amountDone);
            
            if (fade == fadeType.Out) currentFade = 1.0f - currentFade;

            setStandardColor(currentFade);
        }

        /// <summary>
        /// With keepCurrentState false, In ends at full reference alpha. Any other fade either
        /// detaches the control or leaves it transparent, depending on removeWhenDone. A Both fade
        /// is already Out by the time it finishes normally. Setting done stops later Updates from
        /// changing anything.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            if (!keepCurrentState)
            {
                if (fade == fadeType.In)
                {
                    setStandardColor(1.0f);
                }
                else
                {
                    if (removeWhenDone)
                        control.Parent = null;
                    else
                        setStandardColor(0.0f);
                }
            }

            done = true;
        }
    }

    /// <summary>
    /// Adds a linear translation by moveDelta across the fade. The start point is captured on the
    /// first Update, not at construction, so the control can be placed after the animation is
    /// built.
    /// </summary>
    public class ImageFadeAndMoveAnimation : StandardColorFadeAnimation
    {
        Point moveDelta;
        Point inOriginalLoc;

        bool initialized;

        public ImageFadeAndMoveAnimation(ImageControl imageControl, double duration, Point moveDelta, fadeType fade)
            : base(imageControl, duration, fade)
        {
            this.moveDelta = moveDelta;
        }

        /// <summary>
        /// On a rerun the control returns to the captured start, so each pass drifts from the same
        /// spot. Before the first Update nothing has been captured, and the location is left as it
        /// is.
        /// </summary>
        public override void Reset()
        {
            if (initialized)
            {
                control.Location = inOriginalLoc;
            }

            base.Reset();
        }

        public override void Update(GameTime time)
        {
            if (!initialized)
            {
                inOriginalLoc = new Point(control.Location.X, control.Location.Y);
                initialized = true;
            }

            // Position uses amountDone directly, not the fade curve. It is computed before
            // base.Update adds this frame's time, so it reflects the previous total. For example,
            // with delta (6,8), amountDone 0.5 and start (100,50), the control is placed at
            // (103,54).
            control.Location = new Point(util.round(inOriginalLoc.X + (this.amountDone * moveDelta.X)),
                                         util.round(inOriginalLoc.Y + (this.amountDone * moveDelta.Y)));

            base.Update(time);
        }

    }

    /// <summary>
    /// Runs its animations in sequence. addAnimation points each child's removeEvent at animDone.
    /// animDone either starts a delay, which this object's Update counts, or engages the next child
    /// with animan. With loopAnim, reaching the end resets every child and starts again from index
    /// 0; without it, the chain finishes.
    /// </summary>
    public class ChainedAnimation : Animation
    {
        struct chainedAnimRecord
        {
            public Animation animation;
            /// <summary>
            /// Milliseconds to wait after this record's animation completes before the next one is
            /// engaged.
            /// </summary>
            public Int32 delayAfter;
        
            public chainedAnimRecord(Animation animation, Int32 delayAfter) {
                this.animation = animation;
                this.delayAfter = delayAfter;
            }
        };

        private List<chainedAnimRecord> animations = new List<chainedAnimRecord>();

        private bool finished;
        private bool started;

        /// <summary>
        /// Index of the record now running or being waited on. It is protected so a subclass can
        /// choose where the chain begins, as OceanWaveAnimation does.
        /// </summary>
        protected int currAnimation;

        public bool loopAnim;

        // the next few members are for animations with parent = null
        protected Control controlParent;
        protected Point  controlLocation;
        protected Int32 controlZorder = -1;
        protected bool clonedControl;

        /// <summary>
        /// Milliseconds counted in the current post-animation pause. animDone zeroes it when a
        /// pause begins.
        /// </summary>
        private Int32 amountDelayed;
        private bool delayingAfterAnim;

        public ChainedAnimation(bool loop)
        {
            loopAnim = loop;
        }

        /// <summary>
        /// Overwrites any removeEvent the animation already had, so its completion reaches this
        /// chain.
        /// </summary>
        public void addAnimation(Animation toAdd, Int32 delayAfter)
        {
            toAdd.removeEvent = animDone;
            animations.Add(new chainedAnimRecord(toAdd, delayAfter));
        }

        /// <summary>
        /// In loop mode it first looks at the record before currAnimation, wrapping index 0 to the
        /// last record. If that record's delay has not been waited out, it steps back onto it and
        /// serves the pause first. Otherwise it registers the current child with animan, passes on
        /// runDuringGamePause and adopts the child's control. For example, in OceanWaveAnimation
        /// index 1 starts at once because index 0 has delay 0. After a wrap to index 0,
        /// amountDelayed already equals or exceeds index 2's delay, so index 0 starts.
        /// </summary>
        private void engageCurrentAnimation()
        {
            Int32 lastAnimationIndex = currAnimation - 1;
            if (lastAnimationIndex == -1) {
                lastAnimationIndex = animations.Count - 1;
            }

            if (loopAnim && animations[lastAnimationIndex].delayAfter > amountDelayed) {
                currAnimation = lastAnimationIndex; // the delay after it is waited out, then the chain advances to this one
                delayingAfterAnim = true;
            } else {
                delayingAfterAnim = false;
                animan.addAnimation(animations[currAnimation].animation);
                animations[currAnimation].animation.runDuringGamePause = runDuringGamePause;
                control = animations[currAnimation].animation.control;
            }
        }

        /// <summary>
        /// Snapshots parent, location and z-order so a loop can put back a control that a child
        /// detached or moved. A null argument just clears clonedControl.
        /// </summary>
        protected void cloneControlInfo(Control toClone)
        {
            if ( toClone != null ) {
                clonedControl = true;
                controlParent = toClone.Parent;
                controlLocation = new Point(toClone.Location.X, toClone.Location.Y);
                controlZorder = toClone.ZOrder;
            } else {
                clonedControl = false;
            }
        }

        /// <summary>
        /// Start-up is deferred to the first Update that sees at least one record. A looping chain
        /// with no saved parent takes its snapshot from the first child's control at that moment.
        /// An empty chain calls Finish on every Update.
        /// </summary>
        public override void Update(GameTime time)
        {
            if (!started && animations.Count > 0)
            {
                started = true;

                if (loopAnim && controlParent == null)
                    cloneControlInfo(animations[0].animation.control);

                engageCurrentAnimation();
            }

            if (delayingAfterAnim) {
                // Fractional milliseconds are rounded to whole numbers before they are added.
                amountDelayed += Convert.ToInt32(time.ElapsedGameTime.TotalMilliseconds);
                if (animations[currAnimation].delayAfter <= amountDelayed) {
                    advanceToNextAnim();
                    delayingAfterAnim = false;
                }
            }

            if (animations.Count == 0)
                Finish(false);
        }

        /// <summary>
        /// Moves to the next record. Running past the end in loop mode wraps to 0, restores the
        /// snapshot onto the first child's control and resets every child. Without looping,
        /// currAnimation equals Count, so the chain finishes instead.
        /// </summary>
        private void advanceToNextAnim()
        {
            currAnimation += 1;
            if (currAnimation == animations.Count && loopAnim)
            {
                currAnimation = 0;
                // reset parents if needed
                if (clonedControl)
                {
                    // Out fades default removeWhenDone to true and set Parent to null when they
                    // finish, so the saved parent has to be put back before the next pass.
                    animations[0].animation.control.Parent = controlParent;
                    animations[0].animation.control.Location = new Point(controlLocation.X, controlLocation.Y);
                    animations[0].animation.control.ZOrder = controlZorder;
                }

                // go backwards, so first animNodes get reset last
                // (so if they start off-screen, they're still off-screen when the anim starts)
                for (int atIndex = animations.Count - 1; atIndex >= 0; atIndex--)
                {
                    animations[atIndex].animation.Reset();
                }
            }

            if (currAnimation < animations.Count)
                engageCurrentAnimation();
            else
                Finish(false);
        }

        /// <summary>
        /// Reached through the removeEvent set in addAnimation. It is ignored once the chain has
        /// finished. A positive delay starts a pause that Update counts from zero; otherwise the
        /// chain advances at once.
        /// </summary>
        private void animDone()
        {
            if (!finished)
            {
                if (animations[currAnimation].delayAfter > 0) {
                    delayingAfterAnim = true;
                    amountDelayed = 0;
                } else {
                    advanceToNextAnim();
                }
            }
        }

        /// <summary>
        /// Passes keepCurrentState only to the child now running. The other children are left
        /// untouched.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            finished = true;

            if (currAnimation < animations.Count)
                animations[currAnimation].animation.Finish(keepCurrentState);
        }
    };

    /// <summary>
    /// A looping three-step chain for one wave image. It fades in while drifting by a random
    /// offset, flies one more offset further, then fades out while drifting again and waits 2 to 4
    /// seconds. The wave's original parent, location and z-order are restored before each new pass.
    /// </summary>
    public class OceanWaveAnimation : ChainedAnimation
    {
        public OceanWaveAnimation(ImageControl wave)
            : base(true)
        {
            // The snapshot is taken before anything moves the wave. controlLocation is also used
            // below to set the flight target.
            cloneControlInfo(wave);

            int consFadeTime = 750;
            // Drift per fade step. If Next(n) yields 0..n-1, X is 4..6 and Y is 5..9 pixels.
            Point flyAmount = new Point(4 + util.rand.Next(3),
                5 + util.rand.Next(5));

            ImageFadeAndMoveAnimation ifma = new ImageFadeAndMoveAnimation(
                wave,
                consFadeTime,
                flyAmount,
                StandardColorFadeAnimation.fadeType.In);

            addAnimation(ifma, 0);

            // The target is the original spot plus twice the offset. After the fade-in has drifted
            // one offset, this leg covers one more; the fade-out then adds a third.
            FlyToAnimation fta = new FlyToAnimation(wave, consFadeTime, FlyToAnimation.TimeMeasure.Time,
                new Point(controlLocation.X + 2 * flyAmount.X, controlLocation.Y + 2 * flyAmount.Y), false);

            addAnimation(fta, 0);

            ImageFadeAndMoveAnimation ifma2 = new ImageFadeAndMoveAnimation(
                wave,
                consFadeTime,
                flyAmount,
                StandardColorFadeAnimation.fadeType.Out);

            // The pause after fading out is 2000 plus a random 0..1999 milliseconds before the
            // loop restarts.
            addAnimation(ifma2, util.rand.Next(2000) + 2000);

            // The first pass starts with the flight rather than the fade-in.
            currAnimation = 1;
        }
    }

    /// <summary>
    /// Moves a control from where it is on its first Update to targetLoc. The position is kept as a
    /// float in anim_v2dPos, and each frame adds the vector scaled by that frame's change in curve
    /// progress.
    /// </summary>
    public class FlyToAnimation : Animation
    {
        public enum TimeMeasure
        {
            Time,//miliseconds
            Rate,// pixels per second
        }
		
        /// <summary>
        /// Captured on the first Update. Reset moves the control back here.
        /// </summary>
        public Point startLoc;
        public Point targetLoc;
        /// <summary>
        /// Total displacement from startLoc to targetLoc.
        /// </summary>
        private Vector2 vector;

        /// <summary>
        /// Duration in milliseconds.
        /// </summary>
        public Double animTime = 1000;
        private double totalElapsedTime;
        public bool removeWhenDone;
        public bool initialized;
        /// <summary>
        /// When set, reaching the end snaps back to the start and runs again instead of finishing.
        /// </summary>
        public bool loop = false;

        public amountDoneFn fadeCurveFn = Animation.linearFadeCurve;

        private bool finished;

        /// <summary>
        /// With Rate, speed is in pixels per second, and the duration is distance / speed * 1000.
        /// For example, 300 px at 500 gives 600 ms. The distance is measured from the location at
        /// construction, while the move itself starts from the location at the first Update.
        /// </summary>
        public FlyToAnimation(Control toMove, Double speed, TimeMeasure measure, Point targetLoc, bool removeWhenDone)
        {
            control = toMove;
            this.targetLoc = targetLoc;
            this.removeWhenDone = removeWhenDone;

            switch (measure)
            {
                case TimeMeasure.Time:
                    animTime = speed;
                    break;

                case TimeMeasure.Rate:
                    {
                        Vector2 start = new Vector2(toMove.Location.X, toMove.Location.Y);
                        Vector2 end = new Vector2(targetLoc.X, targetLoc.Y);

                        float distance = Vector2.Distance(
                            start,
                            end);

                        animTime = (distance / speed) * 1000.0f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Clearing initialized makes the next Update capture the start again and reseed the float
        /// position.
        /// </summary>
        public override void Reset()
        {
            initialized = false;
            totalElapsedTime = 0;
            finished = false;

            control.Location = startLoc;
        }

        public static Double defaultSpeed = 500;

        public override void Update(GameTime time)
        {
            if (!initialized)
            {
                startLoc = control.Location;
                vector = new Vector2(targetLoc.X - startLoc.X, targetLoc.Y - startLoc.Y);

                // Seeds the float position from the current integer location.
                control.SetProperty(anim_v2dPos,
                    new Vector2(control.Location.X, control.Location.Y));

                initialized = true;
            }

            if (!finished)
            {
                totalElapsedTime += time.ElapsedGameTime.TotalMilliseconds;
                // Raw progress, before the curve is applied.
                Single percentDone = Convert.ToSingle(totalElapsedTime / animTime);
                percentDone = fadeCurveFn(percentDone);
                // Completion is judged on the curved value. Loop mode snaps back and restarts.
                // Otherwise Finish snaps to the target, the animation unregisters itself and, with
                // removeWhenDone, also removes every animation on the control.
                if (percentDone >= 1.0f)
                {
                    if (loop) {
                        Reset();
                        return;
                    }
                    Finish(false);
                    animan.removeAnimation(this);
                    if ( removeWhenDone ) {
                        animan.removeAnimations(control);
                    }
                    return;
                }

                // Curve value at the previous frame's time. Multiplying the difference by vector
                // gives this frame's step, so the steps add up to the whole displacement. For
                // example, linear, 1000 ms, vector (200,0) and 16 ms frames give a step of 3.2 px,
                // and the float keeps the fractions.
                Single percentDoneLastUpdate = fadeCurveFn(
                    Convert.ToSingle((totalElapsedTime - time.ElapsedGameTime.TotalMilliseconds) / 
                    (Single) animTime));

                Vector2 pos_f = control.GetProperty<Vector2>(anim_v2dPos);
                pos_f += vector * (percentDone - percentDoneLastUpdate);
                control.Location = new Point(util.round(pos_f.X), util.round(pos_f.Y));
                control.SetProperty(anim_v2dPos, pos_f);
            }
        }

        /// <summary>
        /// Acts only once. Without keepCurrentState it places the control exactly on the target
        /// and, with removeWhenDone, detaches it.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            if (!finished)
            {
                finished = true;
                if (!keepCurrentState)
                {
                    control.Location = targetLoc;
                    if ( removeWhenDone ) {
                        control.Parent = null;
                    }
                }
            }
        }

        public override string ToString()
        {
            return "FlyTo(" + control.ToString() + ")";
        }
    }

    /// <summary>
    /// Has no control and shows nothing. It counts elapsed milliseconds, then finishes and
    /// unregisters, so it fills time in a sequence.
    /// </summary>
    public class TimeWastingAnimation : Animation
    {
        private Double totalElapsedTime;
        public Double timeToWait = 1000;
        private bool finished;

        public TimeWastingAnimation(double time) {
            control = null;
            timeToWait = time;
        }

        public override void Reset()
        {
            totalElapsedTime = 0;
            finished = false;
        }

        public override void Update(GameTime time)
        {
            if (!finished)
            {
                totalElapsedTime += time.ElapsedGameTime.TotalMilliseconds;
                // The test is strict, so an update landing exactly on timeToWait does not finish
                // it yet.
                if (totalElapsedTime > timeToWait)
                {
                    Finish(false);
                    animan.removeAnimation(this);
                }
            }
        }

        public override void Finish(bool keepCurrentState)
        {
            if (!finished)
            {
                finished = true;
            }
        }

        public override string ToString() {
            return "TimeWaster(" + util.fInt(timeToWait) + ")";
        }
    }

    /// <summary>
    /// Interpolates a zoom factor from initial to final over msDuration while keeping an anchor
    /// point fixed on each aligned axis. With buffer -1 it resizes the control itself. Otherwise a
    /// RenderCopyControl takes the control's place and is zoomed, the real control is reparented
    /// under GUI.GetSecondaryTopLevelControl(buffer), and Finish and Destroy undo that.
    /// </summary>
    public class ScaleDownAnimation : Animation
    {
        public enum alignmentPoint
        {
            /// <summary>
            /// None leaves that axis of the location untouched.
            /// </summary>
            None,
            Min,
            Center,
            Max
        }

        Double msElapsed;
        Double msDuration = -1;
        Vector2 finalZoomFactor = new Vector2(0,0);
        Vector2 initialZoomFactor = new Vector2(1,1);

        RenderCopyControl copyControl;
        /// <summary>
        /// Buffer id. The value -1 selects direct resizing and no buffer.
        /// </summary>
        Int32 buffer;

        /// <summary>
        /// When false, reaching full progress neither finishes nor unregisters, and Update keeps
        /// recomputing the zoom from elapsed time.
        /// </summary>
        public Boolean autoFinish = true;
        Boolean finished;

        public Boolean removeWhenDone;

        /// <summary>
        /// Fixed point in parent coordinates, derived from the starting bounds and the alignment of
        /// each axis.
        /// </summary>
        Point anchorPoint;
        Size initialDimensions;

        alignmentPoint xAlign;
        alignmentPoint yAlign;

        public ScaleDownAnimation(Control toScale, Double msDuration, Vector2 initialZoomFactor, 
            Vector2 finalZoomFactor, Int32 buffer, String bufferReason,
            alignmentPoint xAlign, alignmentPoint yAlign) 
        {
            this.buffer = buffer;
            this.msDuration = msDuration;

            this.finalZoomFactor = finalZoomFactor;
            this.initialZoomFactor = initialZoomFactor;

            control = toScale;
            anchorPoint = new Point();

            this.xAlign = xAlign;
            if (xAlign == alignmentPoint.Min) {
                anchorPoint.X = control.Location.X;
            } else if (xAlign == alignmentPoint.Center) {
                // For example, X 100 and width 50 give an anchor of 125.
                anchorPoint.X = control.Location.X + control.Width / 2;
            } else if (xAlign == alignmentPoint.Max) {
                anchorPoint.X = control.Location.X + control.Width;
            }

            this.yAlign = yAlign;
            if (yAlign == alignmentPoint.Min) {
                anchorPoint.Y = control.Location.Y;
            } else if (yAlign == alignmentPoint.Center) {
                anchorPoint.Y = control.Location.Y + control.Height / 2;
            } else if (yAlign == alignmentPoint.Max) {
                anchorPoint.Y = control.Location.Y + control.Height;
            }

            // The copy takes the same parent and location before the original is moved away.
            if (buffer != -1) {
                copyControl = new RenderCopyControl(toScale);
                copyControl.Parent = toScale.Parent;
                copyControl.Location = new Point(toScale.Location.X, toScale.Location.Y);

                BuffMan.allocateBuffer(buffer, bufferReason + "-scaleDownAnimation");
                toScale.Parent = GUI.GetSecondaryTopLevelControl(buffer);
            } else {
                // Only direct mode records the starting size; setZoomLevel multiplies it by the
                // factor.
                this.initialDimensions = new Size(control.Width, control.Height);
                if (control is ImageControl) {
                    // dynamically controlling the scale of the imagecontrol only works
                    // if we set the imageLayout appropriately
                    ((ImageControl) control).ImageLayout = ContentLayout.TopLeft;
                    control.Size = new Size(initialDimensions.Width, initialDimensions.Height);
                }
            }

            // Applies initialZoomFactor at once, so the control is already at the starting scale
            // before the first Update.
            updateZoomLevel(0);
        }

        /// <summary>
        /// Direct mode shows the control itself. Buffered mode without autoFinish shows the copy.
        /// Any other case defers to the base class.
        /// </summary>
        public override Control getOnScreenControl()
        {
            if (buffer == -1) {
                return control;
            }

            if (!autoFinish) {
                return copyControl;
            }

            return base.getOnScreenControl();
        }

        public override void Update(GameTime time)
        {
            if (!finished)
            {
                msElapsed += time.ElapsedGameTime.TotalMilliseconds;
                Double percentDone = util.snap(msElapsed / msDuration);
                if ((percentDone >= 1) && autoFinish)
                {
                    Finish(false);
                    animan.removeAnimation(this);
                    return;
                }

                updateZoomLevel(percentDone);
            }
        }

        private Control getControl()
        {
            if (buffer == -1) {
                return control;
            } else {
                return copyControl;
            }
        }

        /// <summary>
        /// Linear interpolation on each axis. For example, initial 1, final 0 and progress 0.25
        /// give 0.75. The location is then moved so the anchor stays put. For example, with Center,
        /// anchor 125 and the width now 30, X becomes 110.
        /// </summary>
        private void updateZoomLevel(double percentDone)
        {
            setZoomLevel(new Vector2((Single)(initialZoomFactor.X - ((initialZoomFactor.X - finalZoomFactor.X) * percentDone)),
                                     (Single)(initialZoomFactor.Y - ((initialZoomFactor.Y - finalZoomFactor.Y) * percentDone))));


            // adjust location according to anchor
            Point loc = getControl().Location;
            if (xAlign == alignmentPoint.Min) {
                loc.X = anchorPoint.X;
            } else if (xAlign == alignmentPoint.Center) {
                loc.X = util.round(anchorPoint.X - getControl().Width / 2);
            } else if (xAlign == alignmentPoint.Max) {
                loc.X = anchorPoint.X - getControl().Width;
            }

            if (yAlign == alignmentPoint.Min) {
                loc.Y = anchorPoint.Y;
            } else if (yAlign == alignmentPoint.Center) {
                loc.Y = util.round(anchorPoint.Y - getControl().Height / 2);
            } else if (yAlign == alignmentPoint.Max) {
                loc.Y = anchorPoint.Y - getControl().Height;
            }
            getControl().Location = loc;
        }

        /// <summary>
        /// Jumps to a given progress and keeps msElapsed in step, so the next Update continues from
        /// there.
        /// </summary>
        public void setPercentDone(Double percent)
        {
            msElapsed = msDuration * percent;
            updateZoomLevel(percent);
        }

        private void setZoomLevel(Vector2 level)
        {
            // Direct mode rounds the scaled starting size. Buffered mode only sets the copy's
            // Zoom.
            if (buffer == -1) {
                control.Width = util.round(initialDimensions.Width * level.X);
                control.Height = util.round(initialDimensions.Height * level.Y);
            } else {
                copyControl.Zoom = new Vector2(level.X, level.Y);
            }
        }

        /// <summary>
        /// Applies the final zoom unless the current state is kept. The original control is then
        /// detached, or in buffered mode returned to the copy's parent. That parent is read before
        /// the copy itself is detached below.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            finished = true;
            if (!keepCurrentState)
            {
                setZoomLevel(finalZoomFactor);
            }
            if (removeWhenDone)
                control.Parent = null;
            else if (buffer != -1)
                control.Parent = copyControl.Parent;

            if (buffer != -1) {
                copyControl.Parent = null;
            }
        }

        /// <summary>
        /// Releases the buffer allocated in the constructor. Direct mode allocated nothing.
        /// </summary>
        public override void Destroy() {
            if (buffer != -1) {
                BuffMan.freeBuffer(buffer);
            }
        }
    }

    /// <summary>
    /// Offsets a control sinusoidally around its position. The angle is (elapsed / period +
    /// startPointInPeriod) * π, so a full up-and-back cycle lasts 2 * period ms, and
    /// startPointInPeriod is a phase in units of π. Only the change in offset since the last frame
    /// is added to the float position in anim_v2dPos.
    /// </summary>
    public class FloatingAnimation : Animation
    {
        /// <summary>
        /// -1 marks that Update has not run yet.
        /// </summary>
        private Double totalElapsedTime = -1;
        public Double period;
        private Point startLoc;
        public Point amplitude;

        public Double startPointInPeriod;

        Vector2 lastSinOffset = new Vector2(0,0);

        protected virtual Point getControlPosition() {
            return control.Location;
        }

        /// <summary>
        /// A detached control is not moved, but the float position is still advanced.
        /// </summary>
        protected virtual void setControlPosition(Point loc) {
            if (control.Parent != null) {
                control.Location = loc;
            }
        }

        public FloatingAnimation(Control toFloat, Double period, Point amplitude, Double startPointInPeriod)
        {
            control = toFloat;
            this.period = period;
            this.amplitude = amplitude;
            this.startPointInPeriod = startPointInPeriod;

            init();
        }

        /// <summary>
        /// Captures the start position for Finish and seeds the float position. Subclasses call it
        /// again once their own fields are set.
        /// </summary>
        protected void init() {
            startLoc = getControlPosition();

            control.SetProperty(anim_v2dPos,
                    new Vector2(getControlPosition().X, getControlPosition().Y));
        }

        public override void Update(GameTime time)
        {
            // The first Update starts at time 0 and sets lastSinOffset to the phase offset, so the
            // first delta is zero and the control does not jump.
            if (totalElapsedTime == -1)
            {
                totalElapsedTime = 0;
                lastSinOffset.X = (Single)(Math.Sin(startPointInPeriod * Math.PI) * amplitude.X);
                lastSinOffset.Y = (Single)(Math.Sin(startPointInPeriod * Math.PI) * amplitude.Y);
            }
            else
            {
                totalElapsedTime += time.ElapsedGameTime.TotalMilliseconds;
            }

            Vector2 pos_f = control.GetProperty<Vector2>(anim_v2dPos);
            // For example, period 1000, amplitude (0,10), phase 0 and 500 ms elapsed give
            // sin(0.5π) = 1, an offset of 10 px.
            Vector2 offset = new Vector2(
                (Single)(Math.Sin((totalElapsedTime / period + startPointInPeriod) * Math.PI) * amplitude.X),
                (Single)(Math.Sin((totalElapsedTime / period + startPointInPeriod) * Math.PI) * amplitude.Y));

            pos_f.X += offset.X - lastSinOffset.X;
            pos_f.Y += offset.Y - lastSinOffset.Y;

            setControlPosition(new Point(util.round(pos_f.X),
                util.round(pos_f.Y)));

            control.SetProperty(anim_v2dPos, pos_f);

            lastSinOffset = offset;
        }

        /// <summary>
        /// Snaps back to the position captured by init unless the current state is kept.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            if (!keepCurrentState)
                setControlPosition(startLoc);
        }
    }
    
    /// <summary>
    /// Floats one endpoint of a LineControl instead of its location. init is called again here
    /// after floatStartPoint is set, so the captured start and float position come from the chosen
    /// endpoint.
    /// </summary>
    public class FloatingLineAnimation : FloatingAnimation
    {
        public Boolean floatStartPoint;
        public FloatingLineAnimation(LineControl toFloat, Double period, Point amplitude, Double startPointInPeriod, 
            Boolean floatStartPoint)
            : base(toFloat, period, amplitude, startPointInPeriod)
        {
            this.floatStartPoint = floatStartPoint;
            init();
        }

        /// <summary>
        /// The chosen endpoint is rounded from Vector2 to an integer Point.
        /// </summary>
        protected override Point getControlPosition()
        {
            Vector2 vec;

            if (floatStartPoint) {
                vec = ((LineControl)control).start;
            } else {
                vec = ((LineControl)control).end;
            }

            return new Point(util.round(vec.X), util.round(vec.Y));
        }

        protected override void setControlPosition(Point loc)
        {
            if (floatStartPoint) {
                ((LineControl)control).start = new Vector2(loc.X, loc.Y);
            } else {
                ((LineControl)control).end = new Vector2(loc.X, loc.Y);
            }
        }
    }

    /// <summary>
    /// Rotates every non-ignored child of control around center, one revolution per period ms. Each
    /// child's radius and start angle are recorded the first time it is seen. Every frame places
    /// its centre at radius and start angle plus the shared currAngle.
    /// </summary>
    public class CirclingAnimation : Animation
    {
        private bool finished;

        public Double period;

        /// <summary>
        /// Shared rotation in radians, wrapped back below 2π.
        /// </summary>
        private Double currAngle;

        Vector2 center;

        Dictionary<Control, ChildRecord> childInfo = new Dictionary<Control, ChildRecord>();

        private List<Control> ignoreList = new List<Control>();

        /// <summary>
        /// Ignored children are neither recorded nor moved.
        /// </summary>
        public void addToIgnoreList(Control control) {
            ignoreList.Add(control);
        }

        public CirclingAnimation(Control parent, Int32 period, Point center)
        {
            control = parent;
            this.period = period;
            this.center = new Vector2(center.X, center.Y);
        }

        public override void Update(GameTime time)
        {
            if (!finished)
            {
                foreach (Control childControl in control.ChildControls) {
                    if (!childInfo.ContainsKey(childControl) && !ignoreList.Contains(childControl)) {
                        ChildRecord crInfo = new ChildRecord();

                        // Radius and angle are measured from the child's centre, not its top-left
                        // corner.
                        Vector2 controlLoc = new Vector2(
                            childControl.Location.X + childControl.Width / 2,
                            childControl.Location.Y + childControl.Height / 2);

                        crInfo.radius = util.getDistance(controlLoc, center);
                        // Asin only returns -π/2..π/2, so children left of center are reflected to
                        // π minus that. For example, a relative centre of (-10,-10) gives -π/4,
                        // which becomes 5π/4.
                        crInfo.startAngle =  Math.Asin((controlLoc.Y - center.Y) / crInfo.radius);
                        if (crInfo.startAngle == 0 && controlLoc.X < center.X) {
                            crInfo.startAngle += Math.PI;
                        } else if (controlLoc.X - center.X < 0) {
                            crInfo.startAngle = Math.PI - crInfo.startAngle;
                        }

                        childInfo[childControl] = crInfo;
                    }
                }

                // For example, a 4000 ms period and a 16 ms frame add 2π * 0.004, about 0.025 rad.
                currAngle += Math.PI * 2 * (time.ElapsedGameTime.TotalMilliseconds / period);

                if (currAngle > Math.PI * 2) {
                    currAngle -= Math.PI * 2;
                }

                foreach (Control childControl in control.ChildControls) {
                    if (!ignoreList.Contains(childControl)) {
                        Double childAngle = childInfo[childControl].startAngle + currAngle;

                        childControl.Location = new Point(
                            util.round(center.X + childInfo[childControl].radius * Math.Cos(childAngle) - childControl.Width / 2),
                            util.round(center.Y + childInfo[childControl].radius * Math.Sin(childAngle) - childControl.Height / 2));
                    }
                }

                // The scan runs when recorded plus ignored entries outnumber the current children,
                // as happens once a recorded child has left.
                if (childInfo.Count + ignoreList.Count > control.ChildCount) {
                    // remove children that have left the parent
                    var toRemove = new List<Control>();
                    foreach (Control childControl in childInfo.Keys) {
                        if (!control.ChildControls.Contains(childControl)) {
                            toRemove.Add(childControl);
                        }
                    }
                    foreach (Control removeControl in toRemove) {
                        childInfo.Remove(removeControl);
                    }
                }
            }
        }

        /// <summary>
        /// Setting finished stops all further movement.
        /// </summary>
        public override void Finish(bool keepCurrentState)
        {
            if (!finished)
            {
                finished = true;
            }
        }

        private class ChildRecord
        {
            public Double startAngle;
            public Double radius;
        }
    }

    /// <summary>
    /// Steps an ImageControl through its root image's numbered frame renderables and back to the
    /// root, waiting a set time before each step. Frames are found by probing names until one is
    /// missing and are cached per root across instances. An optional custom list replaces them. At
    /// the end of each cycle it can play a sound, or remove itself and detach the control.
    /// </summary>
    public class CyclingAnimation: Animation
    {
        /// <summary>
        /// Probing starts at 0 and stops at the first missing index, so frames must be numbered
        /// without gaps. An empty result is cached too.
        /// </summary>
        private static RenderableHandle[] getAnimationsStatic(RenderableHandle rootImage) {
            if (!animationCache.ContainsKey(rootImage)) {
                String renderableName = RenderSystem.GetRenderableName(rootImage);
                List<RenderableHandle> animList = new List<RenderableHandle>();
                for (Int32 cycleNum = 0; util.glyphExists(constructAnimFilename(renderableName, cycleNum)); cycleNum++) {
                    animList.Add(RenderSystem.GetRenderableHandle(constructAnimFilename(renderableName, cycleNum)));
                }
                animationCache[rootImage] = animList.ToArray();
            }

            return animationCache[rootImage];
        }

        private List<RenderableHandle> customRenderList;
        private RenderableHandle[] customRenderListArray;

        /// <summary>
        /// Once any custom item exists, only custom frames are shown, in the order they were added.
        /// The cached array is cleared so it is rebuilt.
        /// </summary>
        public void addCustomRenderItem(Int32 animNum) {
            if (customRenderList == null) {
                customRenderList = new List<RenderableHandle>();
            }

            String renderableName = RenderSystem.GetRenderableName(rootImage);

            customRenderList.Add(RenderSystem.GetRenderableHandle(constructAnimFilename(renderableName, animNum)));
            customRenderListArray = null;
        }

        /// <summary>
        /// Returns to the discovered frames, because getAnimations checks the list before the
        /// array.
        /// </summary>
        public void clearCustomRenderList() {
            customRenderList = null;
        }

        private RenderableHandle[] getAnimations(RenderableHandle rootImage) {
            if (customRenderList == null) {
                return getAnimationsStatic(rootImage);
            }

            if (customRenderListArray == null) {
                customRenderListArray = customRenderList.ToArray();
            }

            return customRenderListArray;
        }

        /// <summary>
        /// For example, "wave" and 2 give "wave-a2".
        /// </summary>
        private static String constructAnimFilename(String rootImage, Int32 animNum) {
            return rootImage + "-a" + animNum;
        }

        /// <summary>
        /// Compares against the discovered frames only, never a custom list.
        /// </summary>
        public static bool isAnimationOf(RenderableHandle image, RenderableHandle rootImage) {
            if (image == rootImage)
                return true;

            RenderableHandle[] animList = getAnimationsStatic(rootImage);
            foreach (RenderableHandle animationImage in animList)
            {
                if (animationImage == image) {
                    return true;
                }
            }

            return false;
        }

        public Boolean destroyAfterLoop;
        /// <summary>
        /// -1 means the root image is showing; 0..n-1 index the frame list.
        /// </summary>
        private Int32 currImage = -1;

        public static Int32 defaultAnimationWait = 300;

        private RenderableHandle rootImage;
        /// <summary>
        /// Indexed by the frame about to be shown, currImage + 1. Steps past the end reuse the last
        /// entry.
        /// </summary>
        private List<Int32> animationWaits = new List<Int32>();

        private static RenderableHandleDictionary<RenderableHandle[]> animationCache = new RenderableHandleDictionary<RenderableHandle[]>();

        /// <summary>
        /// If the current image is itself a frame, everything from the last "-a" is cut off to find
        /// the root. For example, "wave-a3" becomes "wave".
        /// </summary>
        public CyclingAnimation(ImageControl control)
        {
            this.control = control;
            rootImage = control.Image;
            String rootImageName = RenderSystem.GetRenderableName(rootImage);

            // check if root image is part of an animation cycle, while under edit
            if (rootImageName.Contains("-a")) {
                rootImageName = rootImageName.Substring(0, rootImageName.LastIndexOf("-a"));
                rootImage = RenderSystem.GetRenderableHandle(rootImageName);
            }
        }

        public ImageControl imageControl {
            get {
                return (ImageControl)control;
            }
            set {
                control = value;
            }
        }

        private Double timeSinceLastAnim;

        /// <summary>
        /// Presets the accumulated time, so the first step comes sooner, or later if the value is
        /// negative.
        /// </summary>
        public void setStartTimeSinceLastAnim(Double startTime) {
            timeSinceLastAnim = startTime;
        }

        public void addAnimationWait(Int32 wait) {
            animationWaits.Add(wait);
        }

        public void clearAnimationWaits() {
            animationWaits.Clear();
        }

        String cycleSound;
        Single cycleSoundChance;

        public void setCycleSound(String name, Single probability) {
            cycleSound = name;
            cycleSoundChance = probability;
        }

        public Int32 getNumFrames() {
            var animList = getAnimations(rootImage);
            return animList.Length;
        }

        /// <summary>
        /// Moving past the last frame returns to the root and ends a cycle. That is where
        /// destroyAfterLoop and the sound roll take effect. With zero frames, every call ends a
        /// cycle and shows the root.
        /// </summary>
        public void nextFrame() {
            var animList = getAnimations(rootImage);

            currImage += 1;
            if (currImage >= animList.Length)
            {
                if (destroyAfterLoop) {
                    HedgeWizard.staticMain.graph.animan.removeAnimation(this);
                    control.Parent = null;
                }
                currImage = -1;

                // The sound plays only when cycleSound is set and the roll with cycleSoundChance
                // succeeds.
                if (cycleSound != null && util.flipDice(cycleSoundChance)) {
                    HedgeWizard.staticMain.sounds.ensureSound(cycleSound).playNew(false);
                }
            }

            if (currImage == -1)
                imageControl.Image = rootImage;
            else
                imageControl.Image = animList[currImage];
        }

        /// <summary>
        /// Waits for the step about to happen. For example, with waits [500,100]: 500 ms before
        /// frame 0, then 100 ms for each later frame. With no waits, defaultAnimationWait applies.
        /// The timer is set to 0, dropping any overshoot.
        /// </summary>
        public override void Update(GameTime time)
        {
            timeSinceLastAnim += time.ElapsedGameTime.TotalMilliseconds;

            int currAnimationWait = defaultAnimationWait;
            if (animationWaits.Count > (currImage + 1)) {
                currAnimationWait = animationWaits[currImage+1];
            } else if (animationWaits.Count > 0) {
                currAnimationWait = animationWaits[animationWaits.Count - 1];
            }

            if (timeSinceLastAnim > currAnimationWait)
            {
                timeSinceLastAnim = 0;
                nextFrame();
            }
        }
    }
}

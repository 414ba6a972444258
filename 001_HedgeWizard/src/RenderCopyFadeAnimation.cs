/*
 * Fades a control in or out by moving it into off-screen world-sized buffers and showing
 * render-copies of it in the world. The constructor allocates three buffers. It moves the control
 * into the buf_fullWorld3 top-level and a background control, if given, into buf_fullWorld2.
 * Alpha-shaded copies of both go into buf_fullWorld1, and compositeRCC takes the control's old
 * parent, bounds and ZOrder. Update accumulates elapsed milliseconds, passes the fraction through
 * fadeCurveFn, and sets the copy's alpha from the result. After the duration, Finish puts a
 * faded-in control back where compositeRCC stood, or detaches a faded-out one, and tears down
 * every helper. Destroy then frees the three buffers.
 */
namespace HedgeWizard
{
    using GUISystem;
    using Microsoft.Xna.Framework;

    public class RenderCopyFadeAnimation : Animation
    {
        /// <summary>
        /// Optional control shown behind the fading one. It is moved into the buf_fullWorld2
        /// top-level while the fade runs.
        /// </summary>
        public Control backControl;
        /// <summary>
        /// World-sized box in the buf_fullWorld1 top-level that compositeRCC is built on.
        /// </summary>
        public Control compositeBox;
        /// <summary>
        /// Copy of the fading control whose ShadingColor alpha carries the fade.
        /// </summary>
        public RenderCopyControl fadeRCC;
        public RenderCopyControl backRCC;
        /// <summary>
        /// Stands in the world at the control's original place, parent and ZOrder until Finish.
        /// </summary>
        public RenderCopyControl compositeRCC;
        /// <summary>
        /// Update adds ElapsedGameTime in milliseconds to totalElapsedTime and compares the total
        /// against this value, so duration is in milliseconds.
        /// </summary>
        public double duration;
        public double totalElapsedTime;
        public bool done;
        public fadeType fade;
        /// <summary>
        /// Easing applied to the raw elapsed fraction before a fade-out inverts it. Replace it
        /// before the first Update to change the shape.
        /// </summary>
        public amountDoneFn fadeCurveFn = new amountDoneFn(Animation.squaredFadeCurve);
        /// <summary>
        /// Only consulted for fade-out. When false, Finish leaves the control parented to the
        /// buf_fullWorld3 top-level instead of detaching it.
        /// </summary>
        public bool removeWhenDone = true;

        /// <summary>
        /// All setup happens here, so fadeControl and backControl have new parents as soon as the
        /// constructor returns.
        /// </summary>
        public RenderCopyFadeAnimation(Control fadeControl, Control backControl, double duration, fadeType fade)
        {
            this.control = fadeControl;
            this.backControl = backControl;
            this.duration = duration;
            this.fade = fade;
            this.delayedInit();
        }

        private void delayedInit()
        {
            // Destroy frees these same three buffers.
            BuffMan.allocateBuffer(BuffMan.buf_fullWorld1, "RenderCopyFade-NewControl");
            BuffMan.allocateBuffer(BuffMan.buf_fullWorld2, "RenderCopyFade-OldControl");
            BuffMan.allocateBuffer(BuffMan.buf_fullWorld3, "RenderCopyFade-Composite");
            this.compositeBox = new Control();
            this.compositeBox.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1);
            this.compositeBox.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
            this.compositeRCC = new RenderCopyControl(this.compositeBox);
            // These lines read the control's parent, bounds and ZOrder before the control is
            // reparented further down, so they must stay ahead of that move.
            this.compositeRCC.Parent = this.control.Parent;
            this.compositeRCC.Bounds = new Rectangle(this.control.Bounds.X, this.control.Bounds.Y, this.control.Width, this.control.Height);
            this.compositeRCC.ZOrder = this.control.ZOrder;
            // When a background is given, its copy fills the control's size at the origin of the
            // buf_fullWorld1 top-level, and the background itself goes to buf_fullWorld2.
            if (this.backControl != null)
            {
                this.backRCC = new RenderCopyControl(this.backControl);
                this.backRCC.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1);
                this.backRCC.Bounds = new Rectangle(0, 0, this.control.Width, this.control.Height);
                this.backControl.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld2);
                this.backControl.Location = new Point(0, 0);
                // Renders the buf_fullWorld2 top-level once, then turns its render status off.
                GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld2).Render();
                GUI.SetSecondaryTopLevelControlRenderStatus(BuffMan.buf_fullWorld2, false);
            }
            this.fadeRCC = new RenderCopyControl(this.control);
            this.fadeRCC.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1);
            this.fadeRCC.Bounds = new Rectangle(0, 0, this.control.Width, this.control.Height);
            this.fadeRCC.ShadingColor = Color.White;
            this.control.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld3);
            this.control.Location = new Point(0, 0);
            // resetToStart runs while done still has its default false value. done is then set
            // explicitly.
            this.resetToStart();
            this.done = false;
        }

        private void resetToStart()
        {
            // Resetting after Finish is rejected, because Finish has nulled fadeRCC and the other
            // helpers.
            if (this.done)
            {
                util.assert(!this.done, "This is not supported once the animation is finished");
            }
            else
            {
                this.totalElapsedTime = 0.0;
                // A fade-in starts with the copy at alpha 0 and a fade-out starts at alpha 1.
                if (this.fade == fadeType.In)
                {
                    this.setStandardColor(0f);
                }
                else
                {
                    this.setStandardColor(1f);
                }
            }
        }

        /// <summary>
        /// Callers should use this to find what currently stands in the world: compositeRCC while
        /// the fade runs, and the control itself after Finish.
        /// </summary>
        public Control getInWorldControl()
        {
            if (this.done)
            {
                return this.control;
            }
            return this.compositeRCC;
        }

        private void setStandardColor(float percent)
        {
            // Sets the copy's shading to white with the given alpha, and invalidates it so the new
            // alpha is drawn.
            this.fadeRCC.ShadingColor = util.SetColorAlpha(Color.White, percent);
            this.fadeRCC.Invalidate();
        }

        /// <summary>
        /// Fraction of the duration elapsed; for example, 150 ms of a 500 ms fade gives 0.3. The
        /// setter seeks by fraction.
        /// </summary>
        public float amountDone
        {
            get
            {
                return (float)(this.totalElapsedTime / this.duration);
            }
            set
            {
                this.totalElapsedTime = this.duration * value;
            }
        }

        /// <summary>
        /// Starts a new fade from the current state. It renders the buf_fullWorld1 top-level and
        /// drops the old background and its copy. It then moves compositeRCC into buf_fullWorld2,
        /// renders that top-level once with its render status briefly turned on, and builds an
        /// empty backControl and a backRCC on it. Finally newControl replaces control, and timing
        /// restarts at zero.
        /// </summary>
        public void restartWithNewFade(Control newControl)
        {
            GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1).Render();
            if (this.backControl != null)
            {
                this.backControl.Parent = null;
                this.backControl = null;
            }
            if (this.backRCC != null)
            {
                this.backRCC.Parent = null;
                this.backRCC = null;
            }
            // compositeRCC must be rendered into buf_fullWorld2 here, before it is reparented to
            // newControl's parent below.
            this.compositeRCC.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld2);
            GUI.SetSecondaryTopLevelControlRenderStatus(BuffMan.buf_fullWorld2, true);
            GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld2).Render();
            GUI.SetSecondaryTopLevelControlRenderStatus(BuffMan.buf_fullWorld2, false);
            this.backControl = new Control();
            this.backControl.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld2);
            this.backControl.Bounds = new Rectangle(0, 0, newControl.Width, newControl.Height);
            this.backRCC = new RenderCopyControl(this.backControl);
            this.backRCC.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1);
            this.backRCC.Bounds = new Rectangle(0, 0, newControl.Width, newControl.Height);
            // The old control and its copy are detached entirely, not returned to any parent.
            this.control.Parent = null;
            this.fadeRCC.Parent = null;
            this.control = newControl;
            // Reads newControl's parent and location before newControl is moved into
            // buf_fullWorld3 two lines down.
            this.compositeRCC.Parent = this.control.Parent;
            this.compositeRCC.Bounds = new Rectangle(this.control.Location.X, this.control.Location.Y, this.control.Width, this.control.Height);
            this.control.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld3);
            this.control.Location = new Point(0, 0);
            this.fadeRCC = new RenderCopyControl(this.control);
            this.fadeRCC.Parent = GUI.GetSecondaryTopLevelControl(BuffMan.buf_fullWorld1);
            this.fadeRCC.Bounds = new Rectangle(0, 0, this.control.Width, this.control.Height);
            this.resetToStart();
        }

        public override void Update(GameTime time)
        {
            if (!this.done)
            {
                // Finishes once the total is strictly greater than duration. With a 500 ms
                // duration and 16.7 ms frames, 29 frames give 484.3 ms, so the fade ends on frame
                // 30 at 501 ms.
                this.totalElapsedTime += time.ElapsedGameTime.TotalMilliseconds;
                if (this.totalElapsedTime > this.duration)
                {
                    this.Finish(false);
                    // animan is used without a null check, so the animation must be registered
                    // with a manager before Update runs.
                    this.animan.removeAnimation(this);
                }
                else
                {
                    // Example: a fade-out at amountDone 0.5 with the squared curve gives 0.25,
                    // which is inverted to alpha 0.75.
                    float percentDone = this.fadeCurveFn(this.amountDone);
                    if (this.fade == fadeType.Out)
                    {
                        percentDone = 1f - percentDone;
                    }
                    this.setStandardColor(percentDone);
                }
            }
        }

        public override void Finish(bool keepCurrentState)
        {
            if (!this.done)
            {
                // The faded-in control takes compositeRCC's parent, bounds and ZOrder: after a
                // normal fade this is its original spot, and after restartWithNewFade it is the
                // new control's spot.
                if (this.fade == fadeType.In)
                {
                    this.control.Parent = this.compositeRCC.Parent;
                    this.control.Bounds = new Rectangle(this.compositeRCC.Location.X, this.compositeRCC.Location.Y, this.compositeRCC.Width, this.compositeRCC.Height);
                    this.control.ZOrder = this.compositeRCC.ZOrder;
                }
                else if ((this.fade == fadeType.Out) && this.removeWhenDone)
                {
                    this.control.Parent = null;
                }
                // Every helper is detached and nulled. done is set last so that a second call does
                // nothing.
                this.compositeRCC.Parent = null;
                this.compositeRCC = null;
                if (this.backRCC != null)
                {
                    this.backRCC.Parent = null;
                    this.backRCC = null;
                }
                this.fadeRCC.Parent = null;
                this.fadeRCC = null;
                if (this.backControl != null)
                {
                    this.backControl.Parent = null;
                    this.backControl = null;
                }
                this.compositeBox.Parent = null;
                this.compositeBox = null;
                this.done = true;
            }
        }

        /// <summary>
        /// Only the buffers are released here; the helper controls are detached by Finish.
        /// </summary>
        public override void Destroy()
        {
            BuffMan.freeBuffer(BuffMan.buf_fullWorld1);
            BuffMan.freeBuffer(BuffMan.buf_fullWorld2);
            BuffMan.freeBuffer(BuffMan.buf_fullWorld3);
        }

        public enum fadeType
        {
            In,
            Out
        }
    }
}

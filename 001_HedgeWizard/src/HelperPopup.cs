/*
 * Helper popups are timed hint boxes tied to a game phase, each keeping the control it currently
 * displays in popupControl. isShown depends only on whether that reference is set, so show must
 * set it and hide must clear it. The bottom-text variant builds a centered box that flies up from
 * the bottom edge of the world area. The callout variant anchors a bobbing box and an optional
 * connector line to a world square. liftOff moves a shown popup onto a temporary parent, and
 * reapply moves it onto a new graph or HUD, so a popup can survive a change of WorldGraph.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using GUISystem;

namespace HedgeWizard
{
    public class HelperPopup
    {
        public int duration = 10000; //in ms
        public int startTime = -1; //in ms, time relative to tutorial start
        public int phase = 1; //the current phase of game.  Only this phase can see this structure.
        public bool phaseLocked = true; //phase is locked until you pass.

        //the most recent reference to the objects in control
        protected Control popupControl;

        /// <summary>
        /// The setter always prepends two spaces, so reading text back returns the padded string.
        /// </summary>
        private string _text;

        public string text
        {
            get { return _text; }
            set { _text = "  " + value; }
        }
        /// <summary>
        /// Set by hide and cleared by show.
        /// </summary>
        public bool forceHidden = false;

        protected void init(string text, int startTime)
        {
            this.text = text;
            this.startTime = startTime;
        }

        /// <summary>
        /// Returns true if this popup is being shown right now.
        /// </summary>
        /// <returns></returns>
        public virtual bool isShown()
        {
            return popupControl != null;
        }

        /// <summary>
        /// True only when nothing is displayed and duration is exactly zero; a hidden popup with
        /// time left is not done.
        /// </summary>
        public bool isDone()
        {
            return !isShown() && duration == 0;
        }

        public virtual void reapply(WorldGraph newGraph, WorldHud newHud)
        {
            util.assert(false, "This must be overriden");
        }

        public virtual void liftOff(Control tempParent, WorldGraph graph)
        {
            util.assert(false, "This must be overriden");
        }

        public virtual void show(WorldGraph graph)
        {
            util.assert(false, "This must be overriden");
        }

        /// <summary>
        /// The fade animation keeps working on the old control after popupControl is cleared, so
        /// the box fades out while isShown already reports false.
        /// </summary>
        public virtual void hide(WorldGraph graph)
        {
            if (isShown())
            {
                forceHidden = true;

                StandardColorFadeAnimation fade =
                    new StandardColorFadeAnimation(popupControl, 500, StandardColorFadeAnimation.fadeType.Out, true);
                fade.runDuringGamePause = true;
                graph.animan.addAnimation(fade);

                popupControl = null;
            }
        }
    }

    public class HelperPopupBottomText : HelperPopup
    {
        /// <summary>
        /// Resting Y that the fly-up animation targets; liftOff compares against it to tell whether
        /// the fly-up has finished.
        /// </summary>
        private int targetY = 590; //this is approximately where it ends up.

        //a localized string text here (oh nooo)
        public HelperPopupBottomText(string text, int startTime)
        {
            init(text, startTime);
        }

        public override void show(WorldGraph graph)
        {
            //our coordinates here are ABSOLUTE coordinates to the screen
            //so we have to calculate that.
            popupControl = createGraphicalClone(graph);
            createPopupAnimation(graph);
            forceHidden = false;
        }

        /// <summary>
        /// Builds holder, then a ColoredControl, then a label. The colored body is sized to the
        /// label width plus 18 and is 38 high before the pretty box wraps it.
        /// </summary>
        protected Control createGraphicalClone(Control parent)
        {
            Control holder = new Control();
            holder.Parent = parent;

            ColoredControl cc = new ColoredControl();
            cc.Parent = holder;

            LabelControl label = new LabelControl(this.text + " ");
            label.Parent = cc;
            label.StandardColor = Color.White;
            label.Font = RenderSystem.GetFontByName(HedgeWizard.ft_largeText);
            label.Location = new Point(5, 0);

            cc.Size = new Size(label.Width + 18, 38);

            Size wrapSize =
                ModalPopUp.wrapInPrettyBox(holder, cc, ModalPopUp.prettyBoxType.Light);

            // Centers the box horizontally using the size of the wrapped box, and places it at the
            // bottom edge so it starts out of view. For example, a world 800 wide and a box 300
            // wide give X = 250.
            holder.Location = new Point(util.round((HedgeWizard.worldDims.X - wrapSize.Width) / 2), HedgeWizard.worldDims.Y);

            return holder;
        }

        private void createPopupAnimation(WorldGraph graph)
        {
            //create the animation that just flies our control up
            FlyToAnimation flyAnim = new FlyToAnimation(popupControl, 200, FlyToAnimation.TimeMeasure.Rate,
                new Point(popupControl.Location.X, targetY), false);
            flyAnim.runDuringGamePause = true;
            graph.animan.addAnimation(flyAnim);
        }

        /// <summary>
        /// If the control is still below targetY, the fly-up was interrupted, so it is started
        /// again on the new graph's animation manager.
        /// </summary>
        public override void liftOff(Control tempParent, WorldGraph newGraph)
        {
            if (isShown())
            {
                popupControl.Parent = tempParent;
                if (popupControl.Location.Y > targetY)
                {
                    createPopupAnimation(newGraph);
                }
            }
        }
        /// <summary>
        /// The bottom popup goes onto the HUD rather than the graph, so it stays at fixed screen
        /// coordinates.
        /// </summary>
        public override void reapply(WorldGraph newGraph, WorldHud newHud)
        {
            if (isShown())
            {
                popupControl.Parent = newHud;
            }
        }

        public override void hide(WorldGraph graph)
        {
            if (isShown())
            {
                // With no graph there is no animation manager to fly the box down, so the control
                // is detached at once instead.
                if (graph != null)
                {
                    FlyToAnimation flyAnim = new FlyToAnimation(
                        popupControl, 200, FlyToAnimation.TimeMeasure.Rate,
                        new Point(popupControl.Location.X, HedgeWizard.worldDims.Y), true);
                    flyAnim.runDuringGamePause = true;
                    graph.animan.addAnimation(flyAnim);
                }
                else
                {
                    popupControl.Parent = null;
                }

                popupControl = null;
            }
        }
    }

    public class HelperPopupCallout : HelperPopup
    {
        /// <summary>
        /// Stays -1 if a searching constructor finds no matching tile.
        /// </summary>
        public int x = -1;
        public int y = -1;

        public bool showConnectorLine = true;
        public Point specialOffset = new Point(0, 0); //a special offset for over-riding the default offset
        private bool fadeInOnShow = true;
        public int fadeInTime = 500;
        private LineControl connectorLine;

        private FloatingAnimation floatAnim;
        private FloatingAnimation lineFloatAnim;

        /// <summary>
        /// Shifts the start earlier by 350 ms when fading in, so a popup due at 5000 ms starts at
        /// 4650 ms.
        /// </summary>
        private void correctForFadeIn()
        {
            if (fadeInOnShow)
                this.startTime -= 350; //make it appear a bit before the user needs it
            //so that they get a chance to read it.
        }

        //a localized string text here (oh nooo)
        public HelperPopupCallout(string text, int x, int y, int startTime)
        {
            init(text, startTime);
            correctForFadeIn();
            this.x = x;
            this.y = y;
        }

        //another constuctor... this time we specify a world square
        public HelperPopupCallout(string text, WSquare square, int startTime)
        {

            init(text, startTime);
            correctForFadeIn();
            this.x = square.x;
            this.y = square.y;
        }

        //another constructor!  wahh!!
        //this one creates an effect popup at the first found effect rather
        //than a given location.  VERY USEFUL!
        //It searches the whole map.  :-(
        public HelperPopupCallout(string text, WSquare.EffectType effect, WorldModel world, int startTime)
        {
            init(text, startTime);
            correctForFadeIn();

            // Scans column by column, x first and then y, and keeps the first tile whose resource
            // is the effect or that has the effect.
            for (int x = 0; x < world.tiles.Count; x++)
                for (int y = 0; y < world.tiles[x].Count; y++)
                    if (world.tiles[x][y].resource == effect || world.tiles[x][y].hasEffect(effect))
                    {
                        this.x = x;
                        this.y = y;
                        return;
                    }
        }

        //this one creates a popup at the first structure found to match
        //its a hack, but what can you do other than change WSquare to support
        //multiple effect types or this: either one's a minor code change.
        public HelperPopupCallout(string text, WSquare.StructureType structure, WorldModel world, int startTime)
        {
            init(text, startTime);
            correctForFadeIn();

            // Same scan order as the effect search, matching on the tile's structure type.
            for (int x = 0; x < world.tiles.Count; x++)
                for (int y = 0; y < world.tiles[x].Count; y++)
                    if (world.tiles[x][y].structure == structure)
                    {
                        this.x = x;
                        this.y = y;
                        return;
                    }
        }


        public override void show(WorldGraph graph)
        {
            // Guarded so that a second call while shown does not create a duplicate box.
            if (!isShown())
            {
                popupControl = new Control();
                popupControl.Parent = graph; //totally confusing, hence the name!

                ColoredControl popupBody = new ColoredControl();
                popupBody.Parent = popupControl;

                LabelControl popupLabel = new LabelControl();
                popupLabel.StandardColor = Color.White;
                popupLabel.Font = RenderSystem.GetFontByName(HedgeWizard.ft_smallTextBold);
                popupLabel.Text = this.text + " ";
                popupLabel.Parent = popupBody;
                // The negative offset and the body size of label width minus 8 and height minus 3
                // pull the body tightly around the text.
                popupLabel.Location = new Point(-7, -4);

                popupBody.Size = new Size(popupLabel.Width - 8, popupLabel.Height - 3);

                ModalPopUp.wrapInPrettyBox(popupControl, popupBody, ModalPopUp.prettyBoxType.Light);

                //now set it's position!
                Point adjustedPosition = HedgeWizard.staticMain.graph.worldToGraph(x, y);
                // Places the box 40 pixels right of and 30 pixels above the square's graph
                // position, plus any specialOffset.
                popupControl.Location = new Point(adjustedPosition.X + 40 + specialOffset.X, adjustedPosition.Y - 30 + specialOffset.Y); //right and up

                //create the float animation
                floatAnim = new FloatingAnimation(popupControl, 1750 + util.rand.Next(750), new Point(0, 3), util.rand.Next(6)); //bobbing up and down
                floatAnim.runDuringGamePause = true;
                graph.animan.addAnimation(floatAnim);

                if (showConnectorLine)
                {
                    // Runs from near the box's left edge at mid height to the center of the target
                    // square.
                    connectorLine = new LineControl(
                        new Vector2(popupControl.Location.X + 2, popupControl.Location.Y + popupControl.Size.Height / 2 + 4),
                        new Vector2(adjustedPosition.X + WorldGraph.squareSize / 2, adjustedPosition.Y + WorldGraph.squareSize / 2),
                        2, new Color(12, 12, 12, 100));
                    connectorLine.Parent = graph;
                    // Reuses the popup's period, amplitude and start point so the line's end bobs
                    // together with the box.
                    lineFloatAnim = new FloatingLineAnimation(connectorLine, floatAnim.period, floatAnim.amplitude, floatAnim.startPointInPeriod, true);
                    lineFloatAnim.runDuringGamePause = true;
                    graph.animan.addAnimation(lineFloatAnim);
                }


                // Keeps the box above the other children of the graph, including the line added
                // just before.
                popupControl.BringToFront();

                forceHidden = false;

                if (fadeInOnShow)
                {
                    StandardColorFadeAnimation fadeIn =
                        new StandardColorFadeAnimation(popupControl, fadeInTime, StandardColorFadeAnimation.fadeType.In, true);
                    fadeIn.runDuringGamePause = true;
                    graph.animan.addAnimation(fadeIn);
                }
            }
        }

        /// <summary>
        /// The line is moved along with the box so both stay on the same parent.
        /// </summary>
        public override void liftOff(Control tempParent, WorldGraph newGraph)
        {
            if (isShown())
            {
                popupControl.Parent = tempParent;
                if (showConnectorLine)
                    connectorLine.Parent = tempParent;
            }
        }

        /// <summary>
        /// Both controls go back onto the graph, because their positions are in graph coordinates.
        /// </summary>
        public override void reapply(WorldGraph newGraph, WorldHud newHud)
        {
            if (isShown())
            {
                popupControl.Parent = newGraph;
                if (showConnectorLine)
                    connectorLine.Parent = newGraph;
            }
        }

        public override void hide(WorldGraph graph)
        {
            if (isShown())
            {
                // base.hide clears popupControl. The showConnectorLine branch does not depend on
                // isShown, so it still runs after the base call.
                floatAnim = null;
                base.hide(graph);
                if (showConnectorLine)
                {
                    connectorLine.Parent = null;
                    connectorLine = null;
                    // The line is detached at once rather than faded, so its float animation is
                    // removed to stop it driving a control that is no longer shown.
                    graph.animan.removeAnimation(lineFloatAnim);
                    lineFloatAnim = null;
                }
            }
        }

    }
}

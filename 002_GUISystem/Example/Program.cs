// GUISystem example: one window showing the controls HedgeWizard itself does not use: a TextBoxControl that has the keyboard
// focus (type into it), a ScrollBar, a ButtonControl drawn by a ButtonRoundedRectangleRenderer, a ZoomHolderControl holding a
// ZoomableControl and an InfluenceGridControl, placed by FixedLayoutManager and PaddingLayoutManager and named by LabelControls.
// The build writes Content/ (RenderSystem.xnb, the effects, the InfluenceGrid textures) beside the program.
using Microsoft.Xna.Framework;

namespace GUISystem.Example
{
    /// <summary>
    /// Builds the controls once the RenderSystem asset is loaded; GUI updates and renders them.
    /// </summary>
    public class ExampleGame : Game
    {
        const int ScreenWidth = 800, ScreenHeight = 520;
        static readonly Color Back = new Color(40, 48, 64), Lit = new Color(70, 95, 140), Edge = new Color(190, 200, 220);

        public ExampleGame()
        {
            GraphicsDeviceManager graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = ScreenWidth;
            graphics.PreferredBackBufferHeight = ScreenHeight;
            Content.RootDirectory = "Content";
            IsMouseVisible = true;
            Window.Title = "GUISystem example";
        }

        protected override void LoadContent()
        {
            RenderSystem.ViewportVirtualSize = new Size(ScreenWidth, ScreenHeight);
            Content.Load<RenderSystem>("RenderSystem");
            GUI.Initialize(ScreenWidth, ScreenHeight, new Size[0]);
            InfluenceGridControl.LoadStaticContent(GraphicsDevice, Content);

            // The page keeps its children where they are put; its layout manager lays out the padded ones inside.
            Control page = new Control();
            page.Parent = GUI.TopLevelControl;
            page.Bounds = new Rectangle(0, 0, ScreenWidth, ScreenHeight);
            page.LayoutManager = new FixedLayoutManager();

            // The text box sits in a rounded frame sized around it; with the focus of every stream, typed keys go into it.
            Control frame = Add(page, new Control(), "TextBoxControl: type here", 40, 40);
            frame.BackgroundRenderer = Rounded(Back, Back);
            TextBoxControl textBox = new TextBoxControl();
            textBox.Parent = frame;
            textBox.Font = RenderSystem.GetFontByName("largeText");
            textBox.Size = new Size(320, textBox.Font.LineHeight);
            frame.LayoutManager = new PaddingLayoutManager(textBox, new Point(8, 4), new Point(8, 4));
            GUI.SetFocus(FocusStream.All, textBox);

            // A horizontal scroll bar from its four parts: the two arrow buttons, the thumb and the slide area.
            ScrollBar scrollBar = Add(page, new ScrollBar(Part(new ButtonControl(), 20, 20, Lit), Part(new ButtonControl(), 20, 20, Lit),
                Part(new Control(), 30, 20, Edge), Part(new Control(), 0, 8, Back), false, true), "ScrollBar", 40, 150);
            scrollBar.Size = new Size(336, 20);
            scrollBar.MaxScroll = 100;
            scrollBar.CurrentScroll = 30;

            // The button is sized around its caption; it lights up under the mouse.
            ButtonControl button = Add(page, new ButtonControl(), "ButtonControl", 40, 240);
            button.BackgroundRenderer = Rounded(Back, Lit);
            LabelControl caption = new LabelControl("Press me", Color.White, "mediumBold");
            caption.Parent = button;
            button.LayoutManager = new PaddingLayoutManager(caption, new Point(16, 8), new Point(16, 8));

            // The zoomable control's centre goes to its virtual position times the zoom level: (80, 45) * 2.
            ZoomHolderControl zoomHolder = Add(page, new ZoomHolderControl(), "ZoomHolderControl, zoom level 2", 440, 40);
            zoomHolder.Size = new Size(320, 180);
            zoomHolder.BackgroundRenderer = Rounded(Back, Back);
            ZoomableControl zoomable = new ZoomableControl();
            zoomable.Parent = zoomHolder;
            ImageControl image = new ImageControl("spellSelector-Fire");
            image.Parent = zoomable;
            zoomable.Size = image.Size;
            zoomable.CenterPoint = new Point(image.Width / 2, image.Height / 2);
            zoomable.VirtualPosition = new Vector2(80, 45);
            zoomHolder.ZoomLevel = 2;

            // An 8x5 influence map, 32 pixels a cell at scaling 1; each cell holds a palette index (0 is clear).
            InfluenceGridControl grid = Add(page, new InfluenceGridControl(new Size(8, 5)), "InfluenceGridControl", 440, 270);
            grid.Size = new Size(9 * 32, 6 * 32);
            grid.BackgroundRenderer = Rounded(Back, Back);
            for (int x = 1; x < 7; x++)
                grid[x, 1] = 1;
            grid[2, 3] = grid[3, 3] = 2;
            grid[5, 3] = 7;
            grid[6, 3] = 3;
        }

        /// <summary>
        /// Puts a control on the page at (x, y + 22), under a label naming it at (x, y).
        /// </summary>
        static T Add<T>(Control page, T control, string name, int x, int y) where T : Control
        {
            LabelControl label = new LabelControl(name, Color.White, "smallTextBold");
            label.Parent = page;
            label.Location = new Point(x, y);
            control.Parent = page;
            control.Location = new Point(x, y + 22);
            return control;
        }

        static T Part<T>(T control, int width, int height, Color fill) where T : Control
        {
            control.Size = new Size(width, height);
            control.BackgroundRenderer = Rounded(fill, Edge);
            return control;
        }

        static ButtonRoundedRectangleRenderer Rounded(Color fill, Color hoverFill)
        {
            ButtonRoundedRectangleRenderer r = new ButtonRoundedRectangleRenderer();
            r.EdgeRadius = 5;
            r.EdgeThickness = 1.5f;
            r.FillColor = fill;
            r.SelectedFillColor = hoverFill;
            r.EdgeInnerColor = r.EdgeOuterColor = r.SelectedEdgeInnerColor = r.SelectedEdgeOuterColor = Edge;
            r.Shrinkage = new Vector2(1, 1);
            return r;
        }

        protected override void Update(GameTime gameTime)
        {
            GUI.Update();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GUI.Render();
            base.Draw(gameTime);
        }
    }

    static class Program
    {
        static void Main()
        {
            using (ExampleGame game = new ExampleGame())
            {
                game.Run();
            }
        }
    }
}

/*
 * Exercises the GUI library: focus streams and their menu and dialog layers, mouse capture, layout
 * managers, mouse tracking, RenderCopyControl zoom, and the library's probing dictionaries. The
 * focus and capture tests work on GUI's static state directly and restore what they change,
 * because that state outlives each test. The layout and mouse tests run inside TestGame.Run. The
 * dictionary tests check both duplicate handling and that probes end when no empty slot is left.
 */
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Xunit;

namespace HedgeWizard.Tests
{
    public class GuiTests
    {
        /// <summary>
        /// Each event adds "name:key" for a press or "name-down:key" for a key down, so the log
        /// shows which control got which event.
        /// </summary>
        static Control KeyRecorder(List<string> log, string name)
        {
            var c = new Control();
            c.KeyPress += (sender, e) => log.Add(name + ":" + e.Key);
            c.KeyDown += (sender, e) => log.Add(name + "-down:" + e.Key);
            return c;
        }

        [Fact]
        public void KeysReachTheStreamsFocusAndTheMenuAndDialogLayersFirst()
        {
            var log = new List<string>();
            // The menu and dialog layers are saved and cleared first, because GetFocus returns
            // them ahead of any device stream. They are put back at the end.
            Control menuBefore = GUI.GetFocus(FocusStream.Menu), dialogBefore = GUI.GetFocus(FocusStream.GameDialogFocus);
            GUI.SetFocus(FocusStream.Menu | FocusStream.GameDialogFocus, null);
            Control before = GUI.GetFocus(FocusStream.Keyboard);
            Control game = KeyRecorder(log, "game"), pad = KeyRecorder(log, "pad"), dialog = KeyRecorder(log, "dialog"), menu = KeyRecorder(log, "menu");
            // If All includes the layer bits, those slots stay empty: SetSlotFocus sees that game
            // already holds the device slots beneath them and sets null.
            GUI.SetFocus(FocusStream.All, game);
            // Only the GamePad2 slot changes; the keyboard and other pads keep game.
            GUI.SetFocus(FocusStream.GamePad2, pad);

            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.Space, KeyModifierEnum.None));
            GUI.SendKeyDownEvent(new KeyEvent(FocusStream.GamePad2, GuiKeys.ControllerBigButton, KeyModifierEnum.None));
            Assert.Equal(new[] { "game:Space", "pad-down:ControllerBigButton" }, log);

            // a dialog opens, then a menu over it: the menu takes every stream's keys, then the dialog again
            Control saved = GUI.GetFocus(FocusStream.Keyboard);
            // From here on, GetFocus for a device stream returns the Menu slot, else the
            // GameDialogFocus slot, else the device's own slot.
            GUI.SetFocus(FocusStream.GameDialogFocus, dialog);
            // This returns dialog, because the dialog layer now sits above the keyboard's slot.
            Control savedForMenu = GUI.GetFocus(FocusStream.Keyboard);
            GUI.SetFocus(FocusStream.Menu, menu);
            log.Clear();
            // The Menu slot is checked first, so a GamePad2 key reaches menu, not pad or dialog.
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.GamePad2, GuiKeys.ControllerLeftTSUp, KeyModifierEnum.None));
            // Handing the Menu layer the dialog that sits beneath it empties the layer:
            // IsFocusedBeneath finds the GameDialogFocus slot set to that same control.
            GUI.SetFocus(FocusStream.Menu, savedForMenu);
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.A, KeyModifierEnum.None));
            // saved is game, which already holds the keyboard slot, so the dialog layer empties
            // too. The keyboard then reaches game again, and GamePad2 reaches pad.
            GUI.SetFocus(FocusStream.GameDialogFocus, saved);
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.B, KeyModifierEnum.None));
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.GamePad2, GuiKeys.ControllerRightTSPress, KeyModifierEnum.None));
            Assert.Equal(new[] { "menu:ControllerLeftTSUp", "dialog:A", "game:B", "pad:ControllerRightTSPress" }, log);

            // a disabled control leaves every stream
            pad.Enabled = false;
            // This reads null rather than game, because pad had replaced game in that slot and
            // game is not put back.
            Assert.Null(GUI.GetFocus(FocusStream.GamePad2));
            // The layers are restored after the All call, so that call cannot overwrite them.
            GUI.SetFocus(FocusStream.All, before);
            GUI.SetFocus(FocusStream.GameDialogFocus, dialogBefore);
            GUI.SetFocus(FocusStream.Menu, menuBefore);
        }

        [Fact]
        public void CaptureTakesTheMouseEventsWhereverTheMouseIs()
        {
            var events = new List<string>();
            var button = new Control();
            button.Bounds = new Rectangle(0, 0, 10, 10);
            button.MouseLDown += (sender, me) => events.Add("down");
            button.GainCapture += sender => events.Add("gain");
            button.LoseCapture += sender => events.Add("lose");

            // The button has no parent, and the mouse at (500,500) is far outside its 10x10
            // bounds. Its MouseLDown still fires, because ProcessMouse sends everything to the
            // capturing control.
            GUI.Capture = button;
            GUI.MouseLocation = new Point(500, 500);
            GUI.PerformingMouseLButtonDown = true;
            GUI.ProcessMouse();
            GUI.PerformingMouseLButtonDown = false;
            GUI.Capture = null;

            // Capture events bracket the mouse event: gain when capture is set, and lose when it
            // is cleared.
            Assert.Equal(new[] { "gain", "down", "lose" }, events);
        }

        [Fact]
        public void DictionariesFindKeysPastACollision()
        {
            var chars = new CharDictionary<int>();
            var keys = new GuiKeysDictionary<int>();
            for (int i = 0; i < 40; i++)
            {
                // The keys run 32, 38, ..., 266 as chars and 0, 6, ..., 234 as GuiKeys.
                chars.Add((char)(' ' + i * 6), i);       // many keys share a bucket as the table grows
                keys.Add((GuiKeys)(i * 6), i);
            }
            for (int i = 0; i < 40; i++)
            {
                Assert.Equal(i, chars[(char)(' ' + i * 6)]);
                Assert.Equal(i, keys[(GuiKeys)(i * 6)]);
            }
            // '!' (33) lies between two added keys, and the lookup must report it absent rather
            // than match a neighbour.
            Assert.False(chars.ContainsKey('!'));
            // Adding a key already present throws ArgumentException, as Dictionary does.
            Assert.Throws<System.ArgumentException>(() => chars.Add(' ', 0));
        }

        /// <summary>Ends within a few seconds: a probe that never meets an empty slot spins forever.</summary>
        static bool Ends(System.Func<bool> probe)
        {
            // The probe runs on a pool thread so a probe that never stops cannot hang the test. On
            // timeout the assertion fails, but the task keeps spinning.
            var run = System.Threading.Tasks.Task.Run(probe);
            Assert.True(run.Wait(5000));
            return run.Result;
        }

        [Fact]
        public void DictionariesSetAKeyPastARemovedOneInItsPlaceAndEndTheirProbes()
        {
            // Fire and Zombie share a bucket of the first table; Fire goes, then Zombie is set again
            var effects = new EffectTypeDictionary<int>();
            effects.Add(WSquare.EffectType.Fire, 1);
            effects.Add(WSquare.EffectType.Zombie, 2);
            effects.Remove(WSquare.EffectType.Fire);
            // The indexer must find Zombie past the removed Fire slot and overwrite it. Count
            // staying 1 and the failing Add show that no second Zombie entry was made.
            effects[WSquare.EffectType.Zombie] = 3;
            Assert.Equal(1, effects.Count);
            Assert.Throws<System.ArgumentException>(() => effects.Add(WSquare.EffectType.Zombie, 4));
            effects.Remove(WSquare.EffectType.Zombie);
            Assert.False(effects.ContainsKey(WSquare.EffectType.Zombie));

            // the same with keys 1 and 5 in the library's tables of four; then, with 0 kept, 1, 2 and 3 each come and go,
            // leaving no empty slot, and a missing key is looked up and removed
            var ints = new intDictionary<int>();
            ints.Add(1, 1); ints.Add(5, 2); ints.Remove(1); ints[5] = 3;
            Assert.Equal(1, ints.Count);
            Assert.Throws<System.ArgumentException>(() => ints.Add(5, 4));
            ints.Remove(5);
            Assert.False(ints.ContainsKey(5));
            // Key 0 stays, and each of 1, 2 and 3 is added then removed.
            ints.Add(0, 0);
            foreach (int key in new[] { 1, 2, 3 }) { ints.Add(key, key); ints.Remove(key); }
            // Both the lookup and the removal of the absent 5 must return false and end.
            Assert.False(Ends(() => ints.ContainsKey(5) || ints.Remove(5)));

            var keys = new GuiKeysDictionary<int>();
            keys.Add((GuiKeys)1, 1); keys.Add((GuiKeys)5, 2); keys.Remove((GuiKeys)1); keys[(GuiKeys)5] = 3;
            Assert.Equal(1, keys.Count);
            Assert.Throws<System.ArgumentException>(() => keys.Add((GuiKeys)5, 4));
            keys.Remove((GuiKeys)5);
            Assert.False(keys.ContainsKey((GuiKeys)5));
            keys.Add((GuiKeys)0, 0);
            foreach (int key in new[] { 1, 2, 3 }) { keys.Add((GuiKeys)key, key); keys.Remove((GuiKeys)key); }
            Assert.False(Ends(() => keys.ContainsKey((GuiKeys)5) || keys.Remove((GuiKeys)5)));

            var handles = new RenderableHandleDictionary<int>();
            handles.Add((RenderableHandle)1, 1); handles.Add((RenderableHandle)5, 2); handles.Remove((RenderableHandle)1); handles[(RenderableHandle)5] = 3;
            Assert.Equal(1, handles.Count);
            Assert.Throws<System.ArgumentException>(() => handles.Add((RenderableHandle)5, 4));
            handles.Remove((RenderableHandle)5);
            Assert.False(handles.ContainsKey((RenderableHandle)5));
            handles.Add((RenderableHandle)0, 0);
            foreach (int key in new[] { 1, 2, 3 }) { handles.Add((RenderableHandle)key, key); handles.Remove((RenderableHandle)key); }
            Assert.False(Ends(() => handles.ContainsKey((RenderableHandle)5) || handles.Remove((RenderableHandle)5)));

            var properties = new ControlPropertyDictionary<object>();
            // Init is called here before any Add, unlike the other dictionaries, which are used
            // straight after construction.
            properties.Init();
            properties.Add((ControlProperty)1, 1); properties.Add((ControlProperty)5, 2); properties.Remove((ControlProperty)1); properties[(ControlProperty)5] = 3;
            Assert.Equal(1, properties.Count);
            var duplicate = properties;
            Assert.Throws<System.ArgumentException>(() => duplicate.Add((ControlProperty)5, 4));
            properties.Remove((ControlProperty)5);
            Assert.False(properties.ContainsKey((ControlProperty)5));
            properties.Add((ControlProperty)0, 0);
            foreach (int key in new[] { 1, 2, 3 }) { properties.Add((ControlProperty)key, key); properties.Remove((ControlProperty)key); }
            var probed = properties;
            Assert.False(Ends(() => probed.ContainsKey((ControlProperty)5) || probed.Remove((ControlProperty)5)));
        }

        [Fact]
        public void LayoutManagersStackFillAndSpanAndFollowAResize()
        {
            TestGame.Run(game =>
            {
                var stacking = new StackingLayoutManager(ContentLayout.TopLeft, StackLayoutManagerFlags.VerticalExpandToFillHorizontal, 0);
                var stack = new Control(stacking);
                Assert.Same(stacking, stack.LayoutManager);
                var top = new Control { Bounds = new Rectangle(0, 0, 10, 20) };
                var bottom = new Control { Bounds = new Rectangle(0, 0, 10, 20) };
                top.Parent = stack;
                bottom.Parent = stack;
                stack.Bounds = new Rectangle(0, 0, 100, 40);
                var holder = new Control();
                stack.Parent = holder;
                holder.Parent = GUI.TopLevelControl;
                game.Frames(1);
                // top takes rows 0 to 19, so bottom starts at y 20. The fill flag stretches it
                // across the stack's width of 100.
                Assert.Equal(new Rectangle(0, 20, 100, 20), bottom.Bounds);   // filled across, stacked down
                stack.Width = 200;
                // One frame is enough for a width change to reach the children.
                game.Frames(1);
                Assert.Equal(200, top.Width);
                holder.Parent = null;

                // a control with a layout manager, on its own, resized
                stack.Parent = null;
                stack.Width = 150;
                game.Frames(1);
                // Detached from every tree, the stack still lays out its children after a resize
                // and a frame.
                Assert.Equal(150, top.Width);

                // a cell spanning into a column of its own
                var table = new Control();
                var tableLM = new TableLM(table, 0, 0);
                var first = new Control { Bounds = new Rectangle(0, 0, 30, 10) };
                var wide = new Control { Bounds = new Rectangle(0, 0, 50, 10) };
                tableLM.addChild(new TableLM.CellRecord(first, 0, 0));
                tableLM.addChild(new TableLM.CellRecord(wide, 0, 1, 1));
                tableLM.PerformLayout(table);
                // The cell to the right of the 30-wide first cell starts at x 30.
                Assert.Equal(30, wide.Location.X);
                // The client area must fit both widths: 30 + 50 = 80.
                Assert.True(table.ClientSize.Width >= 80);
            });
        }

        [Fact]
        public void MouseStateZoomAndBackgroundFollowTheirChanges()
        {
            TestGame.Run(game =>
            {
                var parent = new Control { Bounds = new Rectangle(0, 0, 100, 100) };
                var child = new Control { Bounds = new Rectangle(0, 0, 10, 10) };
                child.Parent = parent;
                parent.Parent = GUI.TopLevelControl;
                GUI.MouseLocation = new Point(5, 5);
                // With no capture, ProcessMouse walks GUI.TopLevelControl's tree. Point (5,5) lies
                // inside the child's 10x10 bounds.
                GUI.ProcessMouse();
                Assert.True(parent.MouseInChildControl);
                GUI.MouseLocation = new Point(50, 50);     // onto the parent's own area
                GUI.ProcessMouse();
                Assert.True(parent.MouseInControl);
                Assert.False(parent.MouseInChildControl);

                parent.BackgroundRenderer = null;          // no background to draw
                // A frame is rendered with no background renderer set.
                game.Frames(1);
                parent.Parent = null;

                var copy = new RenderCopyControl(new Control { Bounds = new Rectangle(0, 0, 10, 10) });
                copy.Zoom = new Vector2(2, 2);
                copy.CopyControl = new Control { Bounds = new Rectangle(0, 0, 30, 20) };
                // The size follows the new copied control, not the 10x10 one it was built with: 30
                // x 2 = 60 and 20 x 2 = 40.
                Assert.Equal(new Size(60, 40), copy.Size);
                copy.Location = new Point(5, 5);
            });
        }
    }
}

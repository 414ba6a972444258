using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Xunit;

namespace HedgeWizard.Tests
{
    public class GuiTests
    {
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
            Control menuBefore = GUI.GetFocus(FocusStream.Menu), dialogBefore = GUI.GetFocus(FocusStream.GameDialogFocus);
            GUI.SetFocus(FocusStream.Menu | FocusStream.GameDialogFocus, null);
            Control before = GUI.GetFocus(FocusStream.Keyboard);
            Control game = KeyRecorder(log, "game"), pad = KeyRecorder(log, "pad"), dialog = KeyRecorder(log, "dialog"), menu = KeyRecorder(log, "menu");
            GUI.SetFocus(FocusStream.All, game);
            GUI.SetFocus(FocusStream.GamePad2, pad);

            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.Space, KeyModifierEnum.None));
            GUI.SendKeyDownEvent(new KeyEvent(FocusStream.GamePad2, GuiKeys.ControllerBigButton, KeyModifierEnum.None));
            Assert.Equal(new[] { "game:Space", "pad-down:ControllerBigButton" }, log);

            // a dialog opens, then a menu over it: the menu takes every stream's keys, then the dialog again
            Control saved = GUI.GetFocus(FocusStream.Keyboard);
            GUI.SetFocus(FocusStream.GameDialogFocus, dialog);
            Control savedForMenu = GUI.GetFocus(FocusStream.Keyboard);
            GUI.SetFocus(FocusStream.Menu, menu);
            log.Clear();
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.GamePad2, GuiKeys.ControllerLeftTSUp, KeyModifierEnum.None));
            GUI.SetFocus(FocusStream.Menu, savedForMenu);
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.A, KeyModifierEnum.None));
            GUI.SetFocus(FocusStream.GameDialogFocus, saved);
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.Keyboard, GuiKeys.B, KeyModifierEnum.None));
            GUI.SendKeyPressEvent(new KeyPressEvent(FocusStream.GamePad2, GuiKeys.ControllerRightTSPress, KeyModifierEnum.None));
            Assert.Equal(new[] { "menu:ControllerLeftTSUp", "dialog:A", "game:B", "pad:ControllerRightTSPress" }, log);

            // a disabled control leaves every stream
            pad.Enabled = false;
            Assert.Null(GUI.GetFocus(FocusStream.GamePad2));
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

            GUI.Capture = button;
            GUI.MouseLocation = new Point(500, 500);
            GUI.PerformingMouseLButtonDown = true;
            GUI.ProcessMouse();
            GUI.PerformingMouseLButtonDown = false;
            GUI.Capture = null;

            Assert.Equal(new[] { "gain", "down", "lose" }, events);
        }

        [Fact]
        public void DictionariesFindKeysPastACollision()
        {
            var chars = new CharDictionary<int>();
            var keys = new GuiKeysDictionary<int>();
            for (int i = 0; i < 40; i++)
            {
                chars.Add((char)(' ' + i * 6), i);       // many keys share a bucket as the table grows
                keys.Add((GuiKeys)(i * 6), i);
            }
            for (int i = 0; i < 40; i++)
            {
                Assert.Equal(i, chars[(char)(' ' + i * 6)]);
                Assert.Equal(i, keys[(GuiKeys)(i * 6)]);
            }
            Assert.False(chars.ContainsKey('!'));
            Assert.Throws<System.ArgumentException>(() => chars.Add(' ', 0));
        }

        [Fact]
        public void DictionariesSetAKeyPastARemovedOneInItsPlace()
        {
            // Fire and Zombie share a bucket of the first table; Fire goes, then Zombie is set again
            var effects = new EffectTypeDictionary<int>();
            effects.Add(WSquare.EffectType.Fire, 1);
            effects.Add(WSquare.EffectType.Zombie, 2);
            effects.Remove(WSquare.EffectType.Fire);
            effects[WSquare.EffectType.Zombie] = 3;
            Assert.Equal(1, effects.Count);
            Assert.Throws<System.ArgumentException>(() => effects.Add(WSquare.EffectType.Zombie, 4));
            effects.Remove(WSquare.EffectType.Zombie);
            Assert.False(effects.ContainsKey(WSquare.EffectType.Zombie));
        }
    }
}

/*
 * Runs the real Game1 through its loading frame, then calls its non-public Update and Draw by
 * reflection while feeding keys into MonoGame's static keyboard list and reading private fields
 * and back-buffer pixels. Start builds and loads a game, can push its timers' next tick far away,
 * and can press Enter past the title. Get, Set, Place and Items read and write private fields by
 * name, so each field name must match Game1 exactly. Keyboard's key list and MediaPlayer are
 * static, so every test shares them. One test runs the built program in a process of its own and
 * sends it Escape through xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

// Only one Game may live at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsGame1.Tests
{
    /// <summary>
    /// Each test creates the real Game1, loads it through MonoGame's own first frame, then drives
    /// its Update and Draw with keys put where the SDL platform puts them.
    /// </summary>
    public class GameTests
    {
        // The placeholder colours of src/Content.
        static readonly Color StartColour = new Color(0x1e, 0x3a, 0x8a), StopColour = new Color(0x7f, 0x1d, 0x1d),
            GrassColour = new Color(0x3c, 0x9a, 0x3c), AcornColour = new Color(0x8b, 0x5a, 0x2b),
            DustColour = new Color(0x30, 0x30, 0x30), TotoroColour = new Color(0x8a, 0x9b, 0xb0),
            YaColour = new Color(0xff, 0xd7, 0x00), NoColour = new Color(0x80, 0x00, 0x80);

        // Each new game's platform hands Keyboard a new list.
        static List<Keys> PressedKeys => (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Replaces the whole set of held keys, and Press() with no keys releases them all; the
        /// next Update's keyboard state sees exactly these. The list is looked up on every call, so
        /// it is always the current game's list.
        /// </summary>
        static void Press(params Keys[] keys)
        {
            PressedKeys.Clear();
            PressedKeys.AddRange(keys);
        }

        /// <summary>
        /// Value-type fields come back boxed, which is why asserts compare them with a literal or
        /// cast them. A misspelled name makes GetField return null and throws here.
        /// </summary>
        static object Get(Game1 game, string name) =>
            typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);

        static void Set(Game1 game, string name, object value) =>
            typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game, value);

        /// <summary>
        /// Update and Draw get a GameTime with zero total time and the given elapsed time; the
        /// default of 16 ms is about one frame at 60 Hz.
        /// </summary>
        static void Call(Game1 game, string method, double milliseconds = 16) =>
            typeof(Game1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(game, new object[] { new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(milliseconds)) });

        /// <summary>
        /// Draw is called directly, outside the game loop, so the back buffer still holds the frame
        /// it just drew when this reads one pixel from it.
        /// </summary>
        static Color Pixel(Game1 game, int x, int y)
        {
            var data = new Color[1];
            game.GraphicsDevice.GetBackBufferData(new Rectangle(x, y, 1, 1), data, 0, 1);
            return data[0];
        }

        static System.Timers.Timer Timer(Game1 game, string name) => (System.Timers.Timer)Get(game, name);

        /// <summary>
        /// Loads the game as Run does. Unless a test waits for the game's own timers, it pushes
        /// their next tick out of the way; they stay enabled, so Draw can still be seen to stop them.
        /// </summary>
        static Game1 Start(bool enter = true, bool timers = false)
        {
            // RunOneFrame runs Initialize and LoadContent, then one Update and Draw, as Run would,
            // without entering the loop.
            var game = new Game1();
            game.RunOneFrame();
            // An interval of int.MaxValue ms is about 24.8 days, so the timer stays enabled but
            // does not tick during a test.
            if (!timers)
                foreach (var timer in new[] { "itemTimer", "countdownTimer" })
                    Timer(game, timer).Interval = int.MaxValue;
            if (enter)
            {
                // One Update with Enter held leaves the title; the keys are released at once so
                // the next Update does not see Enter still down.
                Press(Keys.Enter);
                Call(game, "Update");
                Press();
            }
            return game;
        }

        /// <summary>Puts the acorn and the dust at these top-left corners.</summary>
        static void Place(Game1 game, int ex, int ey, int dx, int dy)
        {
            Set(game, "ex", ex);
            Set(game, "ey", ey);
            Set(game, "dx", dx);
            Set(game, "dy", dy);
        }

        /// <summary>
        /// Returns all four item corners as one tuple so a test can check in one assert that an
        /// item was moved.
        /// </summary>
        static (int, int, int, int) Items(Game1 game) =>
            ((int)Get(game, "ex"), (int)Get(game, "ey"), (int)Get(game, "dx"), (int)Get(game, "dy"));

        [Fact]
        public void StartLoadsEverythingAndShowsTheTitleUntilEnter()
        {
            using var game = Start(enter: false);
            foreach (var name in new[] { "myBGTexture", "eat", "mySpriteTexture", "song", "dust", "start", "stop", "ya", "no", "Font1" })
                Assert.NotNull(Get(game, name));
            Assert.Equal(1000, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(600, game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            Assert.Equal("Totoro大冒險", game.Window.Title);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Assert.True(MediaPlayer.IsRepeating);

            // A direct countDown call on the title screen leaves times at 60, so the countdown
            // only runs once the round has begun.
            game.countDown(null, null);
            Assert.Equal(60, Get(game, "times"));
            // Nothing walks or scores on the title screen, even once the items are placed.
            Set(game, "col", true);
            // The acorn sits exactly where the character stands, and the dust sits below the
            // window.
            Place(game, 450, 230, 0, 500);
            Press(Keys.Right);
            Call(game, "Update");
            Call(game, "Update");
            Assert.Equal((0, 0), ((int)Get(game, "Offset_X"), (int)Get(game, "count")));
            Press();
            Call(game, "Draw");
            // The title image covers the middle of the 1000 by 600 window.
            Assert.Equal(StartColour, Pixel(game, 500, 300));
        }

        [Fact]
        public void EnterShowsTheFieldAndStartsTheCountdown()
        {
            using var game = Start(timers: true);
            Assert.Equal(1, Get(game, "enter"));

            Call(game, "Draw");
            // Each pixel checks one layer: grass in the bottom right, the acorn near (120, 70),
            // the dust near (520, 50) and the character in the middle at (500, 300).
            Assert.Equal(GrassColour, Pixel(game, 900, 500));
            Assert.Equal(AcornColour, Pixel(game, 120, 70));
            Assert.Equal(DustColour, Pixel(game, 520, 50));
            Assert.Equal(TotoroColour, Pixel(game, 500, 300));

            // The game's own one-second timer counts down once the round has started.
            var deadline = DateTime.Now.AddSeconds(3);
            // Polls for up to three seconds until the real timer has ticked at least once.
            while ((int)Get(game, "times") == 60 && DateTime.Now < deadline)
                Thread.Sleep(50);
            // The timer is parked before times is read, so no tick can land between this read and
            // the direct countDown call.
            Timer(game, "countdownTimer").Interval = int.MaxValue;
            int times = (int)Get(game, "times");
            Assert.True(times < 60);
            game.countDown(null, null);
            Assert.Equal(times - 1, Get(game, "times"));
        }

        [Fact]
        public void ArrowsWalkSpaceStopsAndTheCharacterStaysInTheWindow()
        {
            using var game = Start();
            Press(Keys.Right);
            Call(game, "Update");
            Call(game, "Update");
            // After two frames Offset_X is 4, two pixels a frame, while TDX is 2: TDX trails
            // Offset_X by one frame.
            Assert.Equal(2, Get(game, "Dir"));
            Assert.Equal(4, Get(game, "Offset_X"));
            Assert.Equal(2, Get(game, "TDX"));

            // Arrows outrank Space; Space toggles once a press.
            Press(Keys.Space);
            Call(game, "Update");
            Call(game, "Update");
            // Space was held for two Updates but pcStop flipped only once, and Offset_X did not
            // move.
            Assert.True((bool)Get(game, "pcStop"));
            Assert.Equal(4, Get(game, "Offset_X"));
            Press();
            Call(game, "Update");
            Press(Keys.Space);
            Call(game, "Update");
            Assert.False((bool)Get(game, "pcStop"));

            // With no key held the frame advances only after more than 300 ms.
            Press();
            // Resetting the step clock to zero makes the sums exact: 300 ms does not advance Seq,
            // but 300 + 1 = 301 does.
            Set(game, "StepDuration", 0.0);
            Call(game, "Update", 300);
            Assert.Equal(0, Get(game, "Seq"));
            Call(game, "Update", 1);
            Assert.Equal(1, Get(game, "Seq"));

            Set(game, "Offset_X", 5000);
            Set(game, "Offset_Y", 5000);
            Call(game, "Update");
            // Offsets far out of range clamp the character to 450 by 230 pixels either side of the
            // middle.
            Assert.Equal((450, 230), ((int)Get(game, "TDX"), (int)Get(game, "TDY")));
            // Turning back from the wall moves at once.
            Press(Keys.Left);
            Call(game, "Update");
            Call(game, "Update");
            Assert.Equal(448, Get(game, "TDX"));
            Set(game, "Offset_X", -5000);
            Set(game, "Offset_Y", -5000);
            Call(game, "Update");
            Assert.Equal((-450, -230), ((int)Get(game, "TDX"), (int)Get(game, "TDY")));
            Call(game, "Draw");
            // At (-450, -230) the character's corner is (500 - 450, 300 - 230) = (50, 70).
            Assert.Equal(TotoroColour, Pixel(game, 50, 70));
        }

        [Fact]
        public void ItemsScoreOnlyAfterTheTenSecondTimerPlacesThemInsideTheWindow()
        {
            // Real timers are used here because the item timer is what sets col and col2.
            using var game = Start(timers: true);

            // The character stands at (450, 230).
            Place(game, 450, 230, 0, 500);
            Call(game, "Update");
            Place(game, 0, 500, 450, 230);
            Call(game, "Update");
            // Neither the acorn nor the dust scores while col and col2 are still unset.
            Assert.Equal(0, Get(game, "count"));

            // Waits up to 12 seconds, enough for one tick of the ten-second item timer.
            var deadline = DateTime.Now.AddSeconds(12);
            while (!(bool)Get(game, "col") && DateTime.Now < deadline)
                Thread.Sleep(100);
            // The timer is stopped so it cannot move the items while the loop checks them.
            Timer(game, "itemTimer").Stop();
            Assert.True((bool)Get(game, "col"));
            Assert.True((bool)Get(game, "col2"));
            for (int i = 0; i < 20; i++)
            {
                game.moveItems(null, null);
                // The bounds 960 and 560 are the window size less 40 on each axis.
                Assert.InRange((int)Get(game, "ex"), 0, 1000 - 40);
                Assert.InRange((int)Get(game, "ey"), 0, 600 - 40);
                Assert.InRange((int)Get(game, "dx"), 0, 1000 - 40);
                Assert.InRange((int)Get(game, "dy"), 0, 600 - 40);
            }
        }

        [Fact]
        public void AcornGainsTenDustLosesFiveAndBothItemsMove()
        {
            using var game = Start();
            // Setting both flags stands in for waiting on the item timer.
            Set(game, "col", true);
            Set(game, "col2", true);

            // The character stands at (450, 230); the reaction is drawn at (450, 190). The items are
            // put in the corners before each Draw, out of the reaction's way.
            Place(game, 450, 230, 800, 500);
            Call(game, "Update");
            Assert.Equal(10, Get(game, "count"));
            Assert.NotEqual((450, 230, 800, 500), Items(game));
            Place(game, 0, 0, 900, 0);
            Call(game, "Draw");
            // The acorn's reaction image covers (460, 200), just inside where it is drawn at (450,
            // 190).
            Assert.Equal(YaColour, Pixel(game, 460, 200));

            Set(game, "count", 0);
            Place(game, 50, 450, 450, 230);
            Call(game, "Update");
            Assert.Equal(-5, Get(game, "count"));
            Assert.NotEqual((50, 450, 450, 230), Items(game));
            Place(game, 0, 0, 900, 0);
            Call(game, "Draw");
            Assert.Equal(NoColour, Pixel(game, 460, 200));
        }

        [Fact]
        public void TimeUpStopsScoringTheTimersAndTheSong()
        {
            using var game = Start();
            Set(game, "col", true);
            // With times at 0, the acorn at (550, 230) stays unscored and TDX stays 0 instead of
            // following Offset_X, so time up freezes both moving and scoring.
            Set(game, "Offset_X", 100);
            Set(game, "times", 0);
            Place(game, 550, 230, 0, 500);
            Call(game, "Update");
            Assert.Equal(0, Get(game, "count"));
            Assert.Equal(0, Get(game, "TDX"));

            Call(game, "Draw");
            // Draw at time up disables both timers, stops the song and draws the stop screen from
            // the top-left corner.
            Assert.False(Timer(game, "itemTimer").Enabled);
            Assert.False(Timer(game, "countdownTimer").Enabled);
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            Assert.Equal(StopColour, Pixel(game, 10, 10));
        }

        /// <summary>
        /// Runs xdotool and returns its trimmed output; search prints one window id per line, or
        /// nothing when no window matches.
        /// </summary>
        static string Xdotool(string arguments)
        {
            using var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true });
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return output;
        }

        /// <summary>
        /// Starts the built program through Program.Main in a process of its own (a game that runs
        /// its loop after another game in the same process crashes in MonoGame's GL clean-up) and
        /// presses Escape as a player does.
        /// </summary>
        [Fact]
        public void EscapeClosesTheWindowAndEndsTheProgram()
        {
            // The game's dll is started from the test output directory.
            using var program = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "WindowsGame1.dll"));
            string window = "";
            // Polls for up to 100 × 100 ms = 10 s until a visible window with Totoro in its title
            // appears.
            for (int i = 0; i < 100 && window == ""; i++)
            {
                Thread.Sleep(100);
                window = Xdotool("search --onlyvisible --name Totoro");
            }
            // Only the first matching window gets focus.
            Xdotool("windowfocus " + window.Split('\n')[0]);
            Xdotool("keydown Escape");
            // Escape is held for 300 ms so that at least one of the game's Updates sees it down.
            Thread.Sleep(300);
            Xdotool("keyup Escape");
            bool ended = program.WaitForExit(10000);
            // A program still running after ten seconds is killed, so it does not outlive the
            // test.
            if (!ended)
                program.Kill();
            Assert.True(ended);
        }

        [Fact]
        public void ClassSpriteTurnsBackBeforeAnEdgeAndCollidesOnlyOnOverlap()
        {
            using var game = Start(enter: false);
            // Only a graphics device is needed for this 10 by 10 texture, so the title screen is
            // enough.
            var texture = new Texture2D(game.GraphicsDevice, 10, 10);
            var screen = new Vector2(100, 100);
            // Each case is start, velocity, end in a 100 by 100 screen: 88 + 5 = 93 would put the
            // right edge at 103, so the velocity turns and the sprite lands at 83. 85 + 5 = 90
            // puts the edge at exactly 100 and it keeps going. 2 - 5 = -3 turns back to 7. A still
            // sprite stays touching the corner.
            foreach (var (from, velocity, to) in new[] {
                (new Vector2(88, 50), new Vector2(5, 0), new Vector2(83, 50)),
                (new Vector2(85, 50), new Vector2(5, 0), new Vector2(90, 50)),
                (new Vector2(2, 50), new Vector2(-5, 0), new Vector2(7, 50)),
                (new Vector2(50, 88), new Vector2(0, 5), new Vector2(50, 83)),
                (new Vector2(50, 2), new Vector2(0, -5), new Vector2(50, 7)),
                (new Vector2(90, 90), Vector2.Zero, new Vector2(90, 90)) })
            {
                var sprite = new ClassSprite(texture, from, screen) { velocity = velocity };
                sprite.Move();
                Assert.Equal(to, sprite.position);
            }

            var a = new ClassSprite(texture, new Vector2(0, 0), screen);
            // Sprites 10 pixels square overlap by one pixel at (9, 9); at 10 along either axis
            // they only touch and do not collide.
            Assert.True(a.Collides(new ClassSprite(texture, new Vector2(9, 9), screen)));
            Assert.False(a.Collides(new ClassSprite(texture, new Vector2(10, 0), screen)));
            Assert.False(a.Collides(new ClassSprite(texture, new Vector2(0, 10), screen)));
        }
    }
}

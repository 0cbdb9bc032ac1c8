/*
 * Runs a timed collecting game. A title image shows until Enter is pressed. Then the arrow keys
 * walk a sprite-sheet character over a tiled field: touching the acorn adds 10 points and touching
 * the dust takes away 5, during a 60-second countdown. Two System.Timers timers, started in the
 * constructor, raise Elapsed outside the Update/Draw loop but write the same fields. itemTimer
 * moves both items every 10 s, and countdownTimer counts the seconds down. Update clamps the walk
 * offset, reads keys, moves the character and scores hits. Draw renders whichever screen enter and
 * times select, and at zero it stops the music and both timers.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Timers;


namespace WindowsGame1
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        Texture2D myBGTexture;
        Texture2D eat;
        Texture2D mySpriteTexture;
        Song song;
        Texture2D dust;
        Texture2D start;
        Texture2D stop;
        Texture2D ya;
        Texture2D no;
        SpriteFont Font1;
        /// <summary>
        /// Holds the keyboard from the previous Update, so Space toggles only on the frame it goes
        /// down.
        /// </summary>
        KeyboardState oldState;


        /// <summary>
        /// Walk offset from the window centre. Update keeps it at the walls; TDX/TDY hold the
        /// clamped copy that is drawn.
        /// </summary>
        int Offset_X = 0;
        int Offset_Y = 0;
        int TDX = 0;
        int TDY = 0;
        /// <summary>
        /// ex/ey is the acorn's top-left corner and dx/dy is the dust's, both in screen pixels.
        /// </summary>
        int ex = 100;
        int ey = 50;
        int dx = 500;
        int dy = 30;
        /// <summary>
        /// Holds the score. Dust hits subtract with no floor, so it can go negative.
        /// </summary>
        int count = 0;
        /// <summary>
        /// Is 0 on the title screen and 1 once Enter is pressed. Nothing sets it back to 0.
        /// </summary>
        int enter = 0;
        /// <summary>
        /// Acorn and dust hits score only after moveItems has set these flags on its first tick.
        /// Nothing clears them again.
        /// </summary>
        bool col = false;
        bool col2 = false;
        /// <summary>
        /// Select which reaction image Draw shows above the character. Each hit sets one flag and
        /// clears the other.
        /// </summary>
        bool ohya = false;
        bool ohno = false;
        const int STEP = 2;



        /// <summary>
        /// Row i is the direction (Dir) and column j is the frame (Seq). For example, srcRect[2,1]
        /// is the rectangle at (100, 280), 100 by 140.
        /// </summary>
        Rectangle[,] srcRect = new Rectangle[4, 4];   //4個方向，各有4個切法
        int pcW = 100, pcH = 140;   //角色圖寬高
        int Dir = 0;     //角色方向
        int Seq = 0;     //幀編號

        bool pcStop = true;
        /// <summary>
        /// Adds up the milliseconds spent on the current frame and is reset each time the frame
        /// advances.
        /// </summary>
        double StepDuration = 0;    //每幀停留時間



        public Game1()
        {

            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            IsMouseVisible = true;
            Window.AllowUserResizing = false;
            graphics.PreferredBackBufferWidth = 1000;
            graphics.PreferredBackBufferHeight = 600;
            Window.Title = "Totoro大冒險";
            //*************************取出角色圖中每幀區域**********************************
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    srcRect[i, j] = new Rectangle(j * pcW, i * pcH, pcW, pcH);
            //*************************取出角色圖中每幀區域**********************************

            //计时器的使用
            itemTimer.Elapsed += new ElapsedEventHandler(moveItems);
            itemTimer.AutoReset = true;//是否继续计时，根据实际需求，不刷新的话，填false
            itemTimer.Enabled = true;//启用定时器，启用后开始倒时

            
            countdownTimer.Elapsed += new ElapsedEventHandler(countDown);
            countdownTimer.AutoReset = true;//是否继续计时，根据实际需求，不刷新的话，填false
            countdownTimer.Enabled = true;//启用定时器，启用后开始倒时

        }



        protected override void Initialize()
        {

            base.Initialize();

        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            myBGTexture = Content.Load<Texture2D>("grass2");
            eat = Content.Load<Texture2D>("acorn1");
            mySpriteTexture = Content.Load<Texture2D>("totoroall");
            dust = Content.Load<Texture2D>("dust");
            start = Content.Load<Texture2D>("start");
            stop = Content.Load<Texture2D>("stop");
            ya = Content.Load<Texture2D>("ya");
            no = Content.Load<Texture2D>("no");
            Font1 = Content.Load<SpriteFont>("SpriteFont1");


            // Set before Play so that the song loops.
            MediaPlayer.IsRepeating = true;
            song = Content.Load<Song>("Ponyo");
            MediaPlayer.Play(song);


        }

        protected override void UnloadContent()
        {

        }



        
        protected override void Update(GameTime gameTime)
        {                            //gameTime 表示遊戲時間資訊

            int ScreenWidth = graphics.GraphicsDevice.Viewport.Width;
            int ScreenHeight = graphics.GraphicsDevice.Viewport.Height;

            // The character's left edge is ClientWidth/2 - pcW/2 + TDX. In a 1000 by 600 window
            // that is 450 + TDX, so TDX is clamped to the range -450..450. Likewise the top edge
            // is 230 + TDY, so TDY is clamped to -230..230.
            TDX = Offset_X;
            TDY = Offset_Y;

            if (Window.ClientBounds.Width / 2 - pcW / 2 + TDX + pcW >= ScreenWidth)
                TDX = ScreenWidth - (Window.ClientBounds.Width / 2 - pcW / 2) - pcW;

            if (Window.ClientBounds.Width / 2 - pcW / 2 + TDX <= 0)
                TDX = -Window.ClientBounds.Width / 2 + pcW / 2;

            if (Window.ClientBounds.Height / 2 - pcH / 2 + TDY + pcH >= ScreenHeight)
                TDY = ScreenHeight - (Window.ClientBounds.Height / 2 - pcH / 2) - pcH;

            if (Window.ClientBounds.Height / 2 - pcH / 2 + TDY <= 0)
                TDY = -Window.ClientBounds.Height / 2 + pcH / 2;

            // Writing the clamped values back stops the offset from drifting past a wall while the
            // key is held.
            Offset_X = TDX;
            Offset_Y = TDY;

            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                Exit();

            KeyboardState keyboard = Keyboard.GetState();

            // Only the first matching key in this chain acts on a frame. Holding an arrow resets
            // Seq to 0 every frame and skips the animation branch, so frames advance only once no
            // arrow is held. pcStop stays false after the key is released, so the character keeps
            // walking until Space stops it.
            if (keyboard.IsKeyDown(Keys.Escape))
                this.Exit();
            else if (keyboard.IsKeyDown(Keys.Down))
            {
                Dir = 0;
                Seq = 0;
                pcStop = false;
            }
            else if (keyboard.IsKeyDown(Keys.Up))
            {
                Dir = 1;
                Seq = 0;
                pcStop = false;
            }
            else if (keyboard.IsKeyDown(Keys.Right))
            {
                Dir = 2;
                Seq = 0;
                pcStop = false;
            }
            else if (keyboard.IsKeyDown(Keys.Left))
            {
                Dir = 3;
                Seq = 0;
                pcStop = false;
            }
            else if (keyboard.IsKeyDown(Keys.Space) && oldState.IsKeyUp(Keys.Space))
            {
                pcStop = !pcStop;
            }
            else if (!pcStop)
            {
                // Seq advances after more than 300 ms and wraps 3 → 0. At about 16.7 ms per frame,
                // that is roughly every 18 Updates.
                StepDuration += gameTime.ElapsedGameTime.TotalMilliseconds;
                if (StepDuration > 300)
                {
                    StepDuration = 0;
                    Seq++;
                    Seq %= 4;
                }
            }
            oldState = keyboard;

            // Moves the offset once the round has started. The clamp shows up in TDX/TDY on the
            // next Update.
            if (!pcStop && enter == 1)
            {
                // The directions match the sheet rows: 0 moves down (+Y), 1 up, 2 right and 3
                // left.
                switch (Dir)
                {
                    case 0:
                        Offset_Y += STEP;
                        break;
                    case 1:
                        Offset_Y -= STEP;
                        break;
                    case 2:
                        Offset_X += STEP;
                        break;
                    case 3:
                        Offset_X -= STEP;
                        break;
                }
            }

            // position1 is the character's drawn top-left corner, built from this frame's clamped
            // TDX/TDY. position2 and position3 are the item corners.
            Vector2 position1 = new Vector2(Window.ClientBounds.Width / 2 - pcW / 2 + TDX, Window.ClientBounds.Height / 2 - pcH / 2 + TDY);
            Vector2 position2 = new Vector2(ex, ey);
            Vector2 position3 = new Vector2(dx, dy);


            // Once time is up, Draw sees a zero offset every frame, so the character is drawn
            // centred. Offset_X/Offset_Y keep their values.
            if (times <= 0)
            {
                TDX = 0;
                TDY = 0;
            }

            // Passing mySpriteTexture as the body makes collide use one 100×140 frame rather than
            // the whole sheet.
            if (collide(mySpriteTexture, position1, eat, position2) && col == true && times > 0 && enter == 1)
            {
                count = count + 10;
                ohya = true;
                ohno = false;
                System.Random RX = new System.Random();
                System.Random RY = new System.Random();
                // Random.Next excludes its upper bound, so ex falls in [10, ScreenWidth -
                // eat.Width/2). Both items are moved after either kind of hit.
                ex = RX.Next(0, ScreenWidth - eat.Width / 2 - 10) + 10;
                ey = RY.Next(0, ScreenHeight - eat.Height / 2);
                dx = RY.Next(0, ScreenWidth - dust.Width);
                dy = RX.Next(0, ScreenHeight - dust.Height);
            }

            if (collide(mySpriteTexture, position1, dust, position3) && col2 == true && times > 0 && enter == 1)
            {
                count = count - 5;
                ohno = true;
                ohya = false;
                System.Random RX = new System.Random();
                System.Random RY = new System.Random();
                ex = RX.Next(0, ScreenWidth - eat.Width / 2 - 10) + 10;
                ey = RY.Next(0, ScreenHeight - eat.Height / 2);
                dx = RY.Next(0, ScreenWidth - dust.Width);
                dy = RX.Next(0, ScreenHeight - dust.Height);
            }

            // This check is not gated on enter, times or the flags, so an overlapping acorn and
            // dust are separated even on the title screen.
            if (collide(eat, position2, dust, position3))
            {
                System.Random RX = new System.Random();
                System.Random RY = new System.Random();
                ex = RX.Next(0, ScreenWidth - eat.Width / 2 - 10) + 10;
                ey = RY.Next(0, ScreenHeight - eat.Height / 2);
                dx = RY.Next(0, ScreenWidth - dust.Width);
                dy = RX.Next(0, ScreenHeight - dust.Height);
            }


            // Starts the round only once. Pressing Enter again has no effect.
            if (keyboard.IsKeyDown(Keys.Enter) && enter == 0)
            {
                enter = 1;
                oldState = keyboard;
            }

            base.Update(gameTime);//結束 Update  
        }



        /// <summary>
        /// Runs on each itemTimer tick. It uses the full item sizes, so both items land wholly on
        /// screen, unlike the half-width bounds used in Update.
        /// </summary>
        public void moveItems(Object source, ElapsedEventArgs e)
        {
            int ScreenWidth = graphics.GraphicsDevice.Viewport.Width;
            int ScreenHeight = graphics.GraphicsDevice.Viewport.Height;

            System.Random RX = new System.Random();
            System.Random RY = new System.Random();
            ex = RX.Next(0, ScreenWidth - eat.Width);
            ey = RY.Next(0, ScreenHeight - eat.Height);
            dx = RY.Next(0, ScreenWidth - dust.Width);
            dy = RX.Next(0, ScreenHeight - dust.Height);
            col = true;
            col2 = true;
        }


        /// <summary>
        /// Seconds left in the round. Draw ends the round when this reaches 0 or less.
        /// </summary>
        int times = 60;
        System.Timers.Timer itemTimer = new System.Timers.Timer(10000);
        /// <summary>
        /// Runs each second. Before Enter it does nothing, so the title screen does not use up
        /// time.
        /// </summary>
        public void countDown(Object source, ElapsedEventArgs e)
        {
            if (enter == 1)
                times--;
        }


        System.Timers.Timer countdownTimer = new System.Timers.Timer(1000);



        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);

            spriteBatch.Begin();   //每次Draw前需要指出，使用SpriteBatch繪圖

            int ScreenWidth = graphics.GraphicsDevice.Viewport.Width;
            int ScreenHeight = graphics.GraphicsDevice.Viewport.Height;

            // The top-left corner for the full-screen start and end images.
            Vector2 starts = Vector2.Zero;// Start背景起始位置座標

            if (enter == 0)
                spriteBatch.Draw(start, starts, Color.White);

            if (enter == 1)
            {
                // Both loops start one tile before the screen and end one tile after it. For
                // example, 256-pixel tiles on a 1000-wide screen give x from -1 to 4, covering
                // -256 to 1280.
                for (int x = -1; x <= ScreenWidth / myBGTexture.Width + 1; x++)
                {/* 第1輪 for，此for迴圈是用來"水平"的貼齊螢幕 */
                    for (int y = -1; y <= ScreenHeight / myBGTexture.Height + 1; y++)
                    {/* 第2輪 for，此for迴圈是用來"垂直"的貼齊螢幕 */
                        Vector2 position = new Vector2(x * myBGTexture.Width, y * myBGTexture.Height);
                        spriteBatch.Draw(myBGTexture, position, Color.White);
                    }
                }//結束for迴圈



                // rec matches position1 from Update. reaction_rec sits directly above it and is
                // sized from the "no" image, which both reaction images use.
                Rectangle rec = new Rectangle(Window.ClientBounds.Width / 2 - pcW / 2 + TDX, Window.ClientBounds.Height / 2 - pcH / 2 + TDY, pcW, pcH);
                Rectangle reaction_rec = new Rectangle(Window.ClientBounds.Width / 2 - pcW / 2 + TDX, Window.ClientBounds.Height / 2 - pcH / 2 + TDY - no.Height, no.Width, no.Height);

                Rectangle drawrec = new Rectangle(ex, ey, eat.Width, eat.Height);
                spriteBatch.Draw(eat, drawrec, Color.White);

                Rectangle dust1 = new Rectangle(dx, dy, dust.Width, dust.Height);
                spriteBatch.Draw(dust, dust1, Color.White);


                // The source rectangle picks one frame from the sheet: row Dir, column Seq.
                spriteBatch.Draw(mySpriteTexture, rec, srcRect[Dir, Seq], Color.White);


                if (ohya == true)
                {
                    spriteBatch.Draw(ya, reaction_rec, Color.White);
                }
                if (ohno == true)
                {
                    spriteBatch.Draw(no, reaction_rec, Color.White);
                }



                Vector2 timepos = new Vector2(600, 32);          //計時時間位置
                String timetext = times.ToString();    //轉字串
                Vector2 timeOrigin = Font1.MeasureString(timetext) / 2;     //顯示文字起始位置
                // The origin is half the text size, so timepos marks the centre of the text rather
                // than its top-left corner.
                spriteBatch.DrawString(Font1, timetext, timepos, Color.Red, 0, timeOrigin, 1.5f, SpriteEffects.None, 0);


                // The score is centred on (150, 32) the same way the timer is, at twice the font
                // size.
                Vector2 scorepos = new Vector2(150, 32);          //計分位置
                String scoretext = "Score:" + count.ToString();    //轉字串
                Vector2 scoreOrigin = Font1.MeasureString(scoretext) / 2;     //顯示文字起始位置
                spriteBatch.DrawString(Font1, scoretext, scorepos, Color.Red, 0, scoreOrigin, 2f, SpriteEffects.None, 0);



                // This branch repeats every frame once time is up. It draws the end image and the
                // final score over the field, and stops the music and both timers again each time.
                if (times <= 0)
                {
                    MediaPlayer.Stop();//停止背景音樂
                    spriteBatch.Draw(stop, starts, Color.White);

                    Vector2 endpos = new Vector2(400, 300);          //結束分數位置
                    String endtext = "Score:" + count.ToString();    //轉字串
                    Vector2 endOrigin = Font1.MeasureString(endtext) / 2;     //顯示文字起始位置
                    spriteBatch.DrawString(Font1, endtext, endpos, Color.Tomato, 0, endOrigin, 3f, SpriteEffects.None, 0);

                    itemTimer.Stop();//停止計時器
                    countdownTimer.Stop();
                }

            }


            spriteBatch.End();     //需要執行才會結束繪圖 

            base.Draw(gameTime);

        }



        /// <summary>
        /// The character's texture is the whole sheet, so its box is one frame (pcW/pcH); any other
        /// body uses its texture's size.
        /// </summary>
        public bool collide(Texture2D body, Vector2 bodyPos, Texture2D target, Vector2 targetPos)
        {

            // The target always uses its texture size. If the character were passed as the target,
            // its box would be the whole sheet. For example, a character at (450, 230) and an
            // acorn at X 540 overlap horizontally because 450 + 100 > 540.
            if (bodyPos.X + (body == mySpriteTexture ? pcW : body.Width) > targetPos.X &&                   // 第一次碰撞偵測:不會超出左邊，以及超出右邊時
                bodyPos.X < targetPos.X + target.Width &&
                bodyPos.Y + (body == mySpriteTexture ? pcH : body.Height) > targetPos.Y &&     // 第二次碰撞偵測
                bodyPos.Y < targetPos.Y + target.Height)
            {
                return true;
            }
            return false;

        }



    }
}//結束命名空間 

/*
 * Keeps a moving sprite's texture, top-left position, velocity and the screen size given at
 * construction. Move bounces the velocity off the screen edges and then steps. Collides tests two
 * texture-sized boxes for overlap.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WindowsGame1
{
    class ClassSprite
    {

        //variables
        public Texture2D texture;
        public Vector2 position;
        private Vector2 screenSize;
        public Vector2 velocity = Vector2.Zero;

        //constructor
        public ClassSprite(Texture2D texture, Vector2 position, Vector2 screenSize)
        {

            this.texture = texture;
            this.position = position;
            this.screenSize = screenSize;

        }

        //methods
        public void Move() {

            // Each test uses the next position, so a component flips before the sprite leaves the
            // screen. For example, X 895, width 100 and velocity 10 on a 1000-wide screen give
            // 1005 > 1000, so X becomes 885.
            if (position.X + texture.Width + velocity.X > screenSize.X)
                velocity.X = -velocity.X;

            if (position.Y + texture.Height + velocity.Y > screenSize.Y)
                velocity.Y = -velocity.Y;

            if (position.X + velocity.X < 0)
                velocity.X = -velocity.X;

            if (position.Y + velocity.Y < 0)
                velocity.Y = -velocity.Y;

            position += velocity;
        }

        public bool Collides(ClassSprite other)
        {
            // The inequalities are strict, so boxes that only share an edge do not collide.
            return (position.X + texture.Width > other.position.X &&
                    position.X < other.position.X + other.texture.Width &&
                    position.Y + texture.Height > other.position.Y &&
                    position.Y < other.position.Y + other.texture.Height);
        }

    }

}

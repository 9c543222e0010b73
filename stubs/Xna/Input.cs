// Stand-in for XNA 3.1: keyboard and mouse state, fed by the game window's events.
using System.Collections.Generic;
using Forms = System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>The keys that the demos read, with XNA's values.</summary>
    public enum Keys
    {
        Escape = 27, A = 65, C = 67, D = 68, E = 69, F = 70, I = 73, O = 79, S = 83, LeftAlt = 164, RightAlt = 165,
    }

    public struct KeyboardState
    {
        private readonly HashSet<Keys> down;

        internal KeyboardState(HashSet<Keys> down) { this.down = down; }

        public bool IsKeyDown(Keys key) { return this.down != null && this.down.Contains(key); }
        public bool IsKeyUp(Keys key) { return !this.IsKeyDown(key); }
    }

    public static class Keyboard
    {
        private static readonly HashSet<Keys> down = new HashSet<Keys>();

        public static KeyboardState GetState()
        {
            lock (down)
            {
                return new KeyboardState(new HashSet<Keys>(down));
            }
        }

        /// <summary>Records a window key event; Alt arrives as Menu, and reads as LeftAlt.</summary>
        internal static void Set(Forms.Keys key, bool isDown)
        {
            var xna = key == Forms.Keys.Menu ? Keys.LeftAlt : (Keys)(int)key;
            lock (down)
            {
                if (isDown) down.Add(xna); else down.Remove(xna);
            }
        }
    }

    public enum ButtonState { Released, Pressed }

    public struct MouseState
    {
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public ButtonState LeftButton { get; internal set; }
    }

    public static class Mouse
    {
        private static MouseState state;

        public static MouseState GetState() { return state; }

        /// <summary>Records a window mouse event in client pixels; a null button leaves the left button as it is.</summary>
        internal static void Set(int x, int y, bool? leftDown)
        {
            var next = state;
            next.X = x;
            next.Y = y;
            if (leftDown.HasValue)
            {
                next.LeftButton = leftDown.Value ? ButtonState.Pressed : ButtonState.Released;
            }

            state = next;
        }
    }
}

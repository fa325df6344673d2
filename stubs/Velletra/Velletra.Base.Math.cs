// Stand-in for the maker's Velletra.Base.Math.
namespace Velletra.Base.Math
{
    public struct Int2
    {
        public int x, y;

        public Int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector2
    {
        public float X, Y;
    }

    public static class Helpers
    {
        public static int NearestPowerOfTwo(int value)
        {
            int pot = 1;
            while (pot * 2 <= value)
                pot *= 2;
            return value - pot < pot * 2 - value ? pot : pot * 2;
        }
    }
}

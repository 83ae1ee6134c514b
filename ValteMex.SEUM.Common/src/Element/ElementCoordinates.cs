/*
 * Pairs integer X and Y coordinates, compared by value through Equals and the == and != operators,
 * and printed as X,Y.
 */
using System;

namespace ValteMex.SEUM.Common.Element
{
    public struct ElementCoordinates
    {
        public int X { get; set; }
        public int Y { get; set; }

        public override string ToString()
        {
            return String.Format("{0},{1}", X, Y);
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type compare unequal.
            return obj is ElementCoordinates && this.Equals((ElementCoordinates)obj);
        }

        public bool Equals(ElementCoordinates e)
        {
            return X == e.X && Y == e.Y;
        }

        public override int GetHashCode()
        {
            // Equal coordinates always give equal hashes; for (3,5) the result is 3 XOR 5 = 6.
            return X ^ Y;
        }

        public static bool operator ==(ElementCoordinates a, ElementCoordinates b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(ElementCoordinates a, ElementCoordinates b)
        {
            return !(a == b);
        }
    }
}

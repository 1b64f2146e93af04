/*
 * Holds an x, y coordinate pair with a flag; the two-argument constructor leaves Flag at its
 * default, false.
 */
namespace ChartDirector.Internal {
    //
    // A simple class to hold coordinates
    //
    class ValuePair {
        internal double X;

        internal double Y;

        internal bool Flag;

        internal ValuePair(double x, double y, bool flag) {
            X = x;
            Y = y;
            Flag = flag;
        }

        internal ValuePair(double x, double y) {
            X = x;
            Y = y;
        }
    }
}

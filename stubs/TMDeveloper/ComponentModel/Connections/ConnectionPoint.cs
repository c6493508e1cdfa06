// Stand-in for the test executive's framework (not the maker's code): a physical connection between two path ends.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ConnectionPoint
    {
        public ConnectionPoint(PathEnd point1, PathEnd point2, bool isManual)
        {
            Point1 = point1;
            Point2 = point2;
            IsManual = isManual;
        }

        public PathEnd Point1 { get; private set; }
        public PathEnd Point2 { get; private set; }

        /// <summary>Made by the operator (after a prompt) rather than by a switch.</summary>
        public bool IsManual { get; private set; }

        /// <summary>True where the point shares an end with the other one.</summary>
        public bool SharesEndWith(ConnectionPoint other)
        {
            return Point1.Equals(other.Point1) || Point1.Equals(other.Point2)
                || Point2.Equals(other.Point1) || Point2.Equals(other.Point2);
        }

        /// <summary>The same two ends, in either order.</summary>
        public override bool Equals(object obj)
        {
            ConnectionPoint other = obj as ConnectionPoint;
            return other != null && (Point1.Equals(other.Point1) && Point2.Equals(other.Point2)
                || Point1.Equals(other.Point2) && Point2.Equals(other.Point1));
        }

        public override int GetHashCode()
        {
            return Point1.GetHashCode() ^ Point2.GetHashCode();
        }

        public override string ToString()
        {
            return Point1 + "-" + Point2;
        }
    }
}

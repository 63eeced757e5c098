namespace Plugin.FindEdge
{
    /// <summary>A fitted circle: X is the row and Y the column of the centre, R the radius.</summary>
    public class Circle
    {
        public double X, Y, R;
    }

    /// <summary>An edge point and its distance to the fitted circle.</summary>
    public class EdgePoint
    {
        public double row, col, distance;
    }
}

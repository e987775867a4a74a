/*
 * Holds one chart point as X and Y values, with an optional Demand label.
 */
namespace App1
{
    class ChartData
    {
        public string Demand { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        public ChartData(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}

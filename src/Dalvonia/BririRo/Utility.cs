using System.Collections.Generic;

namespace BririRo
{
    public class SpeedComparer : IComparer<double>
    {
        public int Compare(double X, double Y)
        {
            if (X > Y)
            {
                return -1;
            }
            else if (X < Y)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}

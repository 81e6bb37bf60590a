/*
 * Treats a double as zero when strictly between -0.0001 and 0.0001; NaN returns false.
 */
namespace Ralmefen.DNA.Base.Helpers
{
    public static class ValueHelper
    {
        public static bool CheckDoubleForZero(double value)
        {
            if(value > -0.0001 && value < 0.0001)
            {
                return true;
            }

            return false;
        }
    }
}

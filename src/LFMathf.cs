/*
 * Returns a if it is strictly greater than b, and b otherwise.
 */
namespace LightningEngine
{
    /// <summary>
    /// Float helpers.
    /// </summary>
    public static class LFMathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
}

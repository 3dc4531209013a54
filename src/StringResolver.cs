// The program hides its own strings behind numbers. The hidden strings cannot be had here, so each
// number stands in for its string: GetString(19027) gives "19027".
using System.Globalization;

namespace DesignGroupNumbering
{
    public static class StringResolver
    {
        public static string GetString(int number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Keeps one string array as static state shared across the assembly.
 */
namespace NetID.identity
{
    class mobilesenum
    {
        /// <summary>
        /// Stays null until some code assigns it.
        /// </summary>
        internal static string[] _mobiles;
    }
}

/*
 * Keeps one string array as static state shared across the assembly.
 */
namespace NetID.identity
{
    class phonesenum
    {
        /// <summary>
        /// Stays null until some code assigns it.
        /// </summary>
        internal static string[] _phones;
    }
}

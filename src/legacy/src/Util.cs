using System;
using System.Diagnostics;

namespace Lormebex.Util
{
    /// <summary>
    /// Without DEBUG, calls to showErrorIfDebug are removed, argument expressions included.
    /// </summary>
    public static class Util
    {
        // Writes the message or exception to standard error in a Debug build only.
        [Conditional("DEBUG")]
        public static void showErrorIfDebug(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

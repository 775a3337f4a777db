using System;
using System.Diagnostics;

namespace Lormebex.Util
{
    public static class Util
    {
        // Debug build: writes the message or exception to standard error; Release build: nothing.
        [Conditional("DEBUG")]
        public static void showErrorIfDebug(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

// Stand-in for Marshal.ReleaseComObject, compiled into the add-on: the stand-in's objects are plain
// .NET objects, which Mono's Marshal.ReleaseComObject refuses. This type takes precedence over mscorlib's.
namespace System.Runtime.InteropServices
{
    static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return 0;
        }
    }
}

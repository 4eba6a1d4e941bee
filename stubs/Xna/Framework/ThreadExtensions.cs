// A stand-in for XNA Framework 3.1: Thread.SetProcessorAffinity exists only on the Xbox 360.
namespace System.Threading
{
    public static class ThreadExtensions
    {
        /// <summary>Does nothing: there are no Xbox 360 hardware threads to pin to here.</summary>
        public static void SetProcessorAffinity(this Thread thread, params int[] processorNumbers)
        {
        }
    }
}

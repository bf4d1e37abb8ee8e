/*
 * Reports the declaring type name of the calling method.
 */
namespace briteDor.tool
{
    public static class GetName
    {

        /// <summary>
        /// NoInlining keeps this method's own stack frame, so StackFrame(1) is its caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetCurrentName()
        {
            return new System.Diagnostics.StackFrame(1).GetMethod().DeclaringType.Name;
        }
    }
}

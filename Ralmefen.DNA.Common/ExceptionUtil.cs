/*
 * Flattens exceptions and stack traces into single strings.
 */
using System;
namespace Ralmefen.DNA.Common
{
    public static class ExceptionUtil
    {
        /// <summary>
        /// Walks the InnerException chain from the outermost exception in. An outer "A" with an
        /// inner "B" gives " =&gt; at A =&gt; at B,StackTrace ...", followed by the outer stack
        /// trace only.
        /// </summary>
        public static string GetMessage(this Exception exception)
        {
            string message = "";
            var tempException = exception;
            while (tempException != null)
            {
                message += " => at " + tempException.Message;
                tempException = tempException.InnerException;
            }

            return message + ",StackTrace " + exception.StackTrace;
        }

        public static string GetStackTrace(System.Diagnostics.StackTrace t)
        {
            string result = string.Empty;
            // Frames arrive in GetFrames order, innermost call first. The line number is 0 when no
            // debug symbols are present.
            foreach (System.Diagnostics.StackFrame sf in t.GetFrames())
            {
                result = string.Format("{0}=>{1},{2},{3}at{4}", result, sf.GetMethod(), sf.GetType(), sf.GetMethod(), sf.GetFileLineNumber());
            }
            return result;
        }
    }
}

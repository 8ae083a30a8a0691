using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace QuateRix.Library
{
    internal static class Error_Handler
    {
        /// <summary>
        /// Logs the method that the trace was taken in, the action and detail, and the exception;
        /// shows the same text in a message box when showMessage is set.
        /// </summary>
        public static void Justify(StackTrace trace, string action, string detail, Exception exception, bool showMessage = true)
        {
            MethodBase method = trace != null && trace.FrameCount > 0 ? trace.GetFrame(0).GetMethod() : null;
            string caller = method == null ? "未知方法" : (method.DeclaringType == null ? method.Name : method.DeclaringType.Name + "." + method.Name);

            string message = caller + " 出错";
            if (!string.IsNullOrWhiteSpace(action))
            {
                message += "（" + action + "）";
            }
            if (!string.IsNullOrWhiteSpace(detail))
            {
                message += "：" + detail;
            }
            if (exception != null)
            {
                message += Environment.NewLine + exception.Message;
            }

            Logger.Log(message + (exception == null ? string.Empty : Environment.NewLine + exception));

            if (showMessage)
            {
                MessageBox.Show(message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

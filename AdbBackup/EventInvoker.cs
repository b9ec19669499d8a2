/*
 * Invokes each subscriber of the window-closed event in turn, swallowing any exception so later
 * handlers still run.
 */
using System;
using WeChatDecrypt.Desktop.ViewModels;

namespace AdbBackup
{
    internal static class EventInvoker
    {
        internal static void InvokeHandlersSafely(object? sender, EventHandler<QzonePhotoWindowClosedEventArgs>? handlers, QzonePhotoWindowClosedEventArgs eventArgs)
        {
            if (handlers is null)
            {
                return;
            }

            // A plain multicast call would stop at the first throwing handler; iterating the
            // invocation list isolates each one.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((EventHandler<QzonePhotoWindowClosedEventArgs>)handler)(sender, eventArgs);
                }
                catch
                {
                }
            }
        }
    }
}

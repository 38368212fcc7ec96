/*
 * Wraps an NLog logger named after the class that creates the wrapper, and records the text of the
 * most recent entry in LastLog. Each logging method writes to the underlying logger first and then
 * updates LastLog. String overloads store the message itself, and exception overloads store only
 * the exception's Message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using WindowTop.Annotations;
using NLog;

namespace WindowTop.Helpers
{
    public class AppLogger
    {
        private readonly Logger log;
        /// <summary>
        /// Holds the last text passed to any logging method here, so it changes on every call,
        /// whatever the level.
        /// </summary>
        public string? LastLog { get; private set; }

        /// <summary>
        /// Frame 0 is this constructor and frame 1 is the code that called it, so a static field
        /// initializer in Utils produces a logger named "WindowTop.Helpers.Utils". With fewer than
        /// two frames, the name falls back to ".".
        /// </summary>
        public AppLogger()
        {
            var callerNamespace = "";
            var callerClassName = "";
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount >= 2)
            {
                var stackFrame = stackTrace.GetFrame(1);
                callerNamespace = stackFrame.GetMethod().DeclaringType?.Namespace ?? "";
                callerClassName = stackFrame.GetMethod().DeclaringType?.Name ?? "";
            }

            log = LogManager.LogFactory.GetLogger(callerNamespace + '.' + callerClassName);
        }

        /// <summary>
        /// The toast is shown only when asked for and when App.ToastManager is not null; the
        /// message is logged either way.
        /// </summary>
        public void Error([Localizable(false)] string message, bool showNotification = false)
        {
            log.Error(message);
            LastLog = message;

            if (showNotification)
                App.ToastManager?.ShowError(message);
        }

        public void Error(Exception exception)
        {
            log.Error(exception);
            LastLog = exception.Message;
        }

        /// <summary>
        /// The annotation tells code analysis that this call never returns. The message is logged
        /// and stored in LastLog before the generic Exception is thrown.
        /// </summary>
        [ContractAnnotation("=> halt")]
        public void ThrowError([Localizable(false)] string message)
        {
            Error(message);
            throw new Exception(message);
        }

        public void Info([Localizable(false)] string message)
        {
            log.Info(message);
            LastLog = message;
        }

        public void Debug([Localizable(false)] string message)
        {
            log.Debug(message);
            LastLog = message;
        }

        public void Debug(int message)
        {
            log.Debug(message);
            LastLog = message.ToString();
        }

        public void Warn([Localizable(false)] string message)
        {
            log.Warn(message);
            LastLog = message;
        }

        public void Warn(Exception exception)
        {
            log.Warn(exception);
            LastLog = exception.Message;
        }

        public void Fatal(Exception exception)
        {
            log.Fatal(exception);
            LastLog = exception.Message;
        }
    }
}

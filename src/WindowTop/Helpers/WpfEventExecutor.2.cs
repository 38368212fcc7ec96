/*
 * Runs actions only after SetLoaded has been called, and drops any action requested while another
 * one passed to the same instance is still running. For example, an event raised from inside an
 * executed action does not run its handler again.
 */
using System;
namespace WindowTop.Helpers
{
    public class WpfEventExecutor
    {
        private bool isLoaded;
        private bool isProcessingEvent;

        public void SetLoaded()
        {
            isLoaded = true;
        }

        public void Execute(Action action)
        {
            if (!isLoaded)
                return;

            if (isProcessingEvent)
                return;

            isProcessingEvent = true;
            action();
            isProcessingEvent = false;
        }
    }
}

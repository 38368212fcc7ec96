/*
 * Runs a handler action only once SetLoaded has been called, and silently drops any call that
 * arrives while an earlier action on the same instance is still running.
 */
using System;
using System.Windows.Controls;

namespace WindowTop.Helpers
{
    public class WpfEventExecutor
    {
        private bool isLoaded = false;
        private bool isProcessingEvent = false;

        public void SetLoaded()
        {
            isLoaded = true;
        }

        public void Execute(Action action)
        {
            if (!isLoaded)
            {
                return;
            }

            if (isProcessingEvent)
            {
                return;
            }

            isProcessingEvent = true;
            try
            {
                action.Invoke();
            }
            finally
            {
                isProcessingEvent = false;
            }
        }
    }
}

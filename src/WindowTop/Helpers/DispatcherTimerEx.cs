/*
 * A DispatcherTimer that can be paused and resumed without losing the time already elapsed in the
 * current period. The public Interval keeps the full period in maxInterval, while base.Interval
 * may be set to a shorter remainder after Resume. startTime marks the start of the current period
 * and stopTime marks the pause moment. OnTick puts the full period back after a shortened tick.
 */
using System;
using System.Windows.Threading;

namespace WindowTop.Helpers
{
    public class DispatcherTimerEx : DispatcherTimer
    {
        private TimeSpan maxInterval;

        /// <summary>
        /// Reading returns the full period, not the possibly shortened value the base timer is
        /// currently using.
        /// </summary>
        public new TimeSpan Interval
        {
            get => maxInterval;
            set => base.Interval = maxInterval = value;
        }

        /// <summary>
        /// Setting true goes through the Start below, so the timing state is reset. Setting false
        /// calls base.Stop without recording stopTime, so a later Resume runs a full period rather
        /// than a remainder.
        /// </summary>
        public new bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                if (value == IsEnabled)
                    return;

                if (value)
                    Start();
                else
                    base.Stop();
            }
        }

        private DateTime startTime = DateTime.MinValue;
        private DateTime stopTime = DateTime.MinValue;

        public DispatcherTimerEx()
        {
            Tick += OnTick;
        }

        public DispatcherTimerEx(DispatcherPriority priority) : base(priority)
        {
            Tick += OnTick;
        }

        public DispatcherTimerEx(DispatcherPriority priority, Dispatcher dispatcher) :
            base(priority, dispatcher)
        {
            Tick += OnTick;
        }

        /// <summary>
        /// The base constructor subscribes callback before OnTick is added here, so that callback
        /// runs before OnTick on each tick.
        /// </summary>
        public DispatcherTimerEx(TimeSpan interval, DispatcherPriority priority, EventHandler callback,
            Dispatcher dispatcher) : base(interval, priority, callback, dispatcher)
        {
            Tick += OnTick;
        }

        public new void Start()
        {
            base.Start();
            startTime = DateTime.Now;
            stopTime = DateTime.MinValue;
        }

        /// <summary>
        /// A tick begins a new period, so startTime is reset here. If Resume had shortened the
        /// interval, the timer is restarted with the full period so later ticks keep their normal
        /// spacing.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            startTime = DateTime.Now;

            // Do not make the Interval equal to the maxInterval if it already is.
            if (base.Interval == maxInterval)
                return;

            Stop();
            base.Interval = maxInterval;
            base.Start();
        }

        public void Pause()
        {
            base.Stop();
            stopTime = DateTime.Now;
        }

        /// <summary>
        /// Example with a 10 s period, started at t=0 and paused at t=4: the base interval becomes
        /// 6 s, and startTime is moved to now minus 4 s. A second pause then measures the total 4 s
        /// plus whatever ran since, not only the time since this resume.
        /// </summary>
        public void Resume()
        {
            if (startTime == DateTime.MinValue)
                startTime = DateTime.Now;

            if (stopTime == DateTime.MinValue)
            {
                base.Interval = maxInterval;
            }
            else
            {
                base.Interval = maxInterval - (stopTime - startTime);
                startTime = DateTime.Now - (stopTime - startTime);
                stopTime = DateTime.MinValue;
            }

            base.Start();
        }
    }
}

/*
 * Watches for a period with no keyboard or mouse input. A Windows Forms timer polls the system's
 * time since the last input on every tick. When that time reaches the timeout, InputIdle is raised
 * once; when input resumes, InputActive is raised once. The triggered flag carries state between
 * ticks, so the events fire only on these changes and not on every poll. Polling starts in the
 * constructor and can be paused through Enabled.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PresenceItem
{
    public class IdleInputTracker
    {
        /// <summary>
        /// Windows Forms timer, so Tick runs through the message loop of the thread that created
        /// the tracker.
        /// </summary>
        private System.Windows.Forms.Timer timer;

        // PUBLIC EVENTS

        [DescriptionAttribute("Occurs when there has been no user input for the duration given by the Interval property.")]
        public event System.EventHandler InputIdle;
        
        protected virtual void OnInputIdle(EventArgs e)
        {
            if (InputIdle != null)
                InputIdle(this, e);
        }
        
        public event System.EventHandler InputActive;
        
        protected virtual void OnInputActive(EventArgs e)
        {
            if (InputActive != null)
                InputActive(this, e);
        }

        // PRIVATE STRUCTURES

        private struct LASTINPUTINFO
        {
            /// <summary>
            /// Byte size of this struct; it must be set before GetLastInputInfo is called.
            /// </summary>
            public int size;
            public uint ticks;
        }
        
        // DLL IMPORTS

        [DllImport("user32", EntryPoint="GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);

        [DllImport("kernel32", EntryPoint="GetTickCount")]
        private static extern uint GetTickCount();

        // MEMBER VARIABLES

        private int    triggerTime = 300000;
        /// <summary>
        /// True after InputIdle has been raised and until InputActive is raised, so each event
        /// fires once per idle period.
        /// </summary>
        private bool   triggered   = false;

        // CONSTRUCTION

        public IdleInputTracker( int tickInterval, int timeout ) : base()
        {
            // The timeout is in milliseconds and is compared with the idle time on each tick; the
            // timer starts at once.
            triggerTime = timeout;
            timer = new Timer();
            timer.Interval = tickInterval;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Enabled = true;
        }
        
        // Tick event

        private void timer_Tick(object sender, System.EventArgs e)
        {
            TimeSpan idleTime = IdleTime;
            // Idle and not yet triggered raises InputIdle; triggered but input seen since raises
            // InputActive; any other case does nothing.
            if (!triggered && idleTime.TotalMilliseconds >= triggerTime)
            {
                triggered = true;
                OnInputIdle(EventArgs.Empty);
            }
            else if (triggered && idleTime.TotalMilliseconds < triggerTime)
            {
                triggered = false;
                OnInputActive(EventArgs.Empty);
            }
        }
        
        // PUBLIC STATICS

        public static TimeSpan IdleTime
        {
            get
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                lii.size = Marshal.SizeOf(typeof(LASTINPUTINFO));
                GetLastInputInfo(ref lii);
                uint nowTicks = GetTickCount();
                
                // Tick counts wrap at uint.MaxValue, so a last-input count above the current count
                // means a wrap. For example, last input at uint.MaxValue - 9 and now 5 gives 9 + 5
                // + 1 = 15 ms.
                if ( nowTicks >= lii.ticks )
                    return TimeSpan.FromMilliseconds(nowTicks - lii.ticks);
                else
                    return TimeSpan.FromMilliseconds((uint.MaxValue - lii.ticks) + nowTicks + 1);
            }
        }
        
        // PUBLIC PROPERTIES

        [DescriptionAttribute("Time, in milliseconds, before triggering the InputIdle event.")]
        [DefaultValue(300000)]
        public int Interval
        {
            get { return triggerTime; }
            // Takes effect on the next tick and does not reset the triggered flag.
            set { triggerTime = value; }
        }
        
        [DescriptionAttribute("Gets or sets a value that determines if this tracker is active.")]
        [DefaultValue(true)]
        public bool Enabled
        {
            get { return timer.Enabled; }
            // Disabling stops polling but keeps the triggered state, so events resume from that
            // state when re-enabled.
            set { timer.Enabled = value; }
        }   
    }
}

/*
 * Text box that accepts only digits, punctuation and control keys, and delays TextChanged until
 * typing pauses for DelayTime ms. Each key press restarts a timer and sets a flag that makes
 * OnTextChanged swallow the change. When the timer elapses, DelayEnded raises TextChanged once on
 * the UI thread and clears the flags. Changes made without a key press pass through at once.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ValteMex.SEUM.Recorder.Components
{
    public class DelayedTextBox : TextBox
    {
        #region Methods

        public DelayedTextBox() 
        {
            InitializeComponent();
            // Field initializers have already run, so the timer starts with the default 1000 ms
            // interval.
            _delayTimer = new Timer(_time);
            _delayTimer.Elapsed += _delayTimer_Elapsed;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            if (disposing) {
                _delayTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
        #endregion

        #region Fields

        private IContainer components;
        private int _time = 1000;
        private Timer _delayTimer;
        private bool _timerElapsed = false;
        private bool _keyPressed = false;

        #endregion

        #region Properties

        /// <summary>
        /// The delay time in ms
        /// </summary>
        public int DelayTime
        {
            get { return this._time; }
            set
            {
                _time = value;
                // Zero or negative values are kept in DelayTime, but the timer keeps its previous
                // interval, since Timer.Interval rejects values that are not positive.
                if (value > 0 && _delayTimer != null)
                    _delayTimer.Interval = value;
            }
        }

        #endregion

        #region Event Handlers

        void _delayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _delayTimer.Enabled = false;
            _timerElapsed = true;
            // Elapsed runs on a thread-pool thread, so Invoke runs DelayEnded on the control's UI
            // thread and waits until it returns.
            this.Invoke(new DelayEndHandler(DelayEnded));
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (Char.IsPunctuation(e.KeyChar) || Char.IsDigit(e.KeyChar)
                 || Char.IsControl(e.KeyChar))
            {
                if (!_delayTimer.Enabled)
                {
                    _delayTimer.Enabled = true;
                }
                else
                {
                    // Toggling Enabled off and on restarts the countdown, so with 1000 ms, keys at
                    // 0 and 600 ms give one event at about 1600 ms.
                    _delayTimer.Enabled = false;
                    _delayTimer.Enabled = true;
                }
                _keyPressed = true;
                base.OnKeyPress(e);
            }
            else
            {
                // The pressed key is neither PUNCT, DIGIT nor CTRL (E.g. SPACE key), the event handled is set to true.
                e.Handled = true;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // To prevent TEXTCHANGED to be fired before the KEYPRESS completes.
            if (_timerElapsed || !_keyPressed)
            {
                _timerElapsed = false;
                _keyPressed = false;
                base.OnTextChanged(e);
            }
        }

        private delegate void DelayEndHandler();

        void DelayEnded()
        {
            OnTextChanged(new EventArgs());
        }

        #endregion
    }
}

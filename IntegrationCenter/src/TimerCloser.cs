/*
 * Ties a one-shot dispatcher timer to a window. The countdown starts when the content is first
 * rendered, the tick closes the window, and a window closed any other way stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace IntegrationCenter
{
    /// <summary>
    /// Closes a pop-up PopupTimeout seconds after it is shown.
    /// </summary>
    public class TimerCloser
    {
        private readonly Window _Window;
        private readonly DispatcherTimer _Timer = new DispatcherTimer();

        public TimerCloser(Window window)
        {
            _Window = window;
            // The timeout is read once here; for example, 8 gives an 8-second countdown.
            _Timer.Interval = TimeSpan.FromSeconds(Configuration.General.Get().PopupTimeout);
            _Timer.Tick += (sender, e) =>
            {
                // Stopping first makes the tick fire only once.
                _Timer.Stop();
                _Window.Close();
            };
            _Window.ContentRendered += (sender, e) => _Timer.Start();
            _Window.Closed += (sender, e) => _Timer.Stop();
        }
    }
}

/*
 * Shows a splash window whose logo fades in over 1.5 seconds while a timer lights one of three
 * dots in turn. It exposes SetStatus, which any thread can call, and StopSplash, which stops the
 * timer and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalnoRix.Helpers;

namespace ZalnoRix.Views
{
    /// <summary>
    /// SplashScreenWindow code-behind.
    /// Shows the logo with an animated loader and status text.
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        private readonly DispatcherTimer _dotsTimer;
        private int _dotIndex;

        public SplashScreenWindow()
        {
            InitializeComponent();

            // Fade logo in
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.5));
            LogoImage.BeginAnimation(OpacityProperty, fadeIn);

            // Animate "..." loader
            _dotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _dotsTimer.Tick += AnimateDots;
            _dotsTimer.Start();

            Logger.Info("Splash Screen UI displayed.");
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and waits for it to finish, so
        /// startup code on other threads can call this directly.
        /// </summary>
        public void SetStatus(string message)
        {
            // Ensure UI updates happen on the UI thread
            this.Dispatcher.Invoke(() =>
            {
                if (StatusText != null)
                {
                    StatusText.Text = message;
                }
            });
        }

        private void AnimateDots(object sender, EventArgs e)
        {
            // Dims all three dots to 0.3, then brightens the current one; the index cycles 0, 1,
            // 2, 0 every 500 ms.
            dot1.Opacity = dot2.Opacity = dot3.Opacity = 0.3;
            switch (_dotIndex)
            {
                case 0: dot1.Opacity = 1; break;
                case 1: dot2.Opacity = 1; break;
                case 2: dot3.Opacity = 1; break;
            }
            _dotIndex = (_dotIndex + 1) % 3;
        }

        public void StopSplash()
        {
            _dotsTimer.Stop();
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Also stops the timer when the window is closed without StopSplash, so Tick no longer
            // fires.
            _dotsTimer.Stop();
            base.OnClosed(e);
        }
    }
}

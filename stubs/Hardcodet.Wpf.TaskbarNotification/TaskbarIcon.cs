// Stand-in for the Hardcodet.Wpf.TaskbarNotification library, written from the program's callers:
// a notification-area icon (the framework's NotifyIcon) that raises TrayMouseDoubleClick and shows
// a custom balloon as a popup for a while. The icon leaves the notification area when the
// application shuts down.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent =
            EventManager.RegisterRoutedEvent(nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private readonly Forms.NotifyIcon _notifyIcon;
        private Popup _balloon;
        private bool _disposed;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            _notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
            _notifyIcon.DoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            Dispatcher.ShutdownStarted += (s, e) => Dispose();
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => AddHandler(TrayMouseDoubleClickEvent, value);
            remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
        }

        public string ToolTipText
        {
            get => _notifyIcon.Text;
            set => _notifyIcon.Text = value ?? string.Empty;
        }

        /// <summary>
        /// Shows the element in a popup at the bottom right of the screen; it closes by itself after
        /// the timeout (milliseconds).
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            _balloon?.SetValue(Popup.IsOpenProperty, false);
            _balloon = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = SystemParameters.WorkArea.Right - 320,
                VerticalOffset = SystemParameters.WorkArea.Bottom - 120,
                IsOpen = true
            };
            if (timeout.HasValue)
            {
                var popup = _balloon;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    popup.IsOpen = false;
                };
                timer.Start();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}

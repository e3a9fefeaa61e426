using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Linq;
using ManagerDesktop.Services;

namespace PrintingDesktop
{
    /// <summary>
    /// A short note in the corner of the screen saying that the app is still printing
    /// after its window was closed, and where its icon is.
    ///
    /// It does not take focus when shown, goes away by itself after a while, and closes
    /// when clicked.
    /// </summary>
    public partial class TrayNotice : Window
    {
        /// <summary>How long the note stays on screen before going away.</summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(8);

        const double Gap = 12;

        readonly bool _mac;
        readonly DispatcherTimer _timer;

        public TrayNotice() : this(OperatingSystem.IsMacOS(), DefaultLifetime)
        {
        }

        /// <summary>
        /// Which operating system it is worded for, and how long it stays, are arguments so
        /// that neither has to be guessed at in a test.
        /// </summary>
        public TrayNotice(bool mac, TimeSpan lifetime)
        {
            InitializeComponent();

            _mac = mac;
            TxtTitle.Text = ApiService.WebsiteName + " is still printing";

            TxtWhere.Text = mac
                ? "Look for this icon in the menu bar at the top of the screen. Click it to open the window again, or to stop printing."
                : "Look for this icon in the system tray, by the clock. If it is hidden, click ^ there. Click the icon to open the window again; right-click it to stop printing.";

            _timer = new DispatcherTimer { Interval = lifetime };
            _timer.Tick += (_, _) => Close();

            Opened += (_, _) =>
            {
                // The note is placed once it is open, when its size is known. Later size changes,
                // such as the height settling under SizeToContent, place it again.
                Place();
                _timer.Start();
            };

            // Stopping the timer keeps a late tick from closing the note a second time.
            Closed += (_, _) => _timer.Stop();
            SizeChanged += (_, _) => Place();
            PointerPressed += (_, _) => Close();
        }

        /// <summary>
        /// The corner is the working area's, so the task bar is avoided.
        ///
        /// Screen coordinates are physical while <see cref="TopLevel.ClientSize"/> is
        /// logical, so the size and the gap are scaled to physical pixels first.
        /// </summary>
        void Place()
        {
            Screen? screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            // With no screen reported, the note stays where the window system put it.
            if (screen is null) return;

            var work = screen.WorkingArea;
            double scale = screen.Scaling;

            // Sizes are converted to physical pixels. For example, 360×100 logical at a scaling of
            // 1.5 is 540×150 physical, and the gap of 12 becomes 18.
            int width = (int)Math.Ceiling(ClientSize.Width * scale);
            int height = (int)Math.Ceiling(ClientSize.Height * scale);
            int gap = (int)Math.Round(Gap * scale);

            // Windows puts its task bar on the screen's edge with the work area inset from
            // it, so a working area that has moved away from the bounds' origin says which
            // edge that is. On the Mac the top bar's strip is off the work area entirely,
            // which says so the same way.
            bool atTheTop = _mac || work.Y > screen.Bounds.Y;

            Position = new PixelPoint(
                work.Right - width - gap,
                atTheTop
                    ? work.Y + gap
                    : work.Bottom - height - gap);
        }
    }
}

/*
 * Keeps one running instance per session with a named mutex, and uses a named auto-reset event so
 * a second launch can wake the first instance's hidden window. The first instance creates the
 * window and starts a background listener on the event. Later launches signal that event and shut
 * down at once.
 */
using System;
using System.Windows;
using System.Threading;

namespace ScreenshotToolWPF
{
    public partial class App : Application
    {
        private Mutex? _mutex;
        private EventWaitHandle? _showEvent;
        private volatile bool _exiting;

        public App()
        {
            Evnevia.Shared.CrashLog.Install(this, "Screenshot Tool");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the main window must not end the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool createdNew;
            // Ownership is granted only when createdNew is true; a later launch opens the existing
            // mutex without owning it.
            _mutex = new Mutex(true, "Local\\Evnevia.ScreenshotTool", out createdNew);
            // Signal channel: a second launch sets this event; the running instance listens
            // and brings its hidden window back up, then exits.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
                                             "Local\\Evnevia.ScreenshotTool.Show");
            if (!createdNew)
            {
                _showEvent.Set();
                Shutdown();
                return;
            }
            var w = new MainWindow();
            MainWindow = w;
            w.Show();
            var ev = _showEvent;
            // The thread is a background thread, so its endless blocking wait never keeps the
            // process alive after Shutdown.
            new Thread(() =>
            {
                while (ev.WaitOne())
                {
                    // The flag is volatile so this worker sees the write made in OnExit on the UI
                    // thread.
                    if (_exiting) return;
                    // BeginInvoke moves the call onto the UI thread, because WPF windows may only
                    // be touched there.
                    Dispatcher.BeginInvoke(new Action(() => w.ShowMain()));
                }
            }) { IsBackground = true, Name = "show-signal" }.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _exiting = true;
            // ReleaseMutex throws when the calling thread does not own the mutex, as in a
            // duplicate launch, and the empty catch discards that.
            try { _mutex?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }
    }
}

// Stand-in for two WPF members (WindowsBase's Dispatcher, PresentationCore's CompositionTarget):
// Mono has no PresentationCore, and its Dispatcher does not run inside a Windows Forms loop.
// Both run here through the Windows Forms message loop of the thread that made them.
using System;
using System.Windows.Forms;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Normal = 9
    }

    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _Current;

        /// <summary>
        /// A window of the owning thread: calls posted to it run in that thread's message loop.
        /// </summary>
        private readonly Control _Owner = new Control();

        private Dispatcher()
        {
            IntPtr handle = _Owner.Handle;
        }

        public static Dispatcher CurrentDispatcher
        {
            get { return _Current ?? (_Current = new Dispatcher()); }
        }

        public void BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            _Owner.BeginInvoke(method);
        }

        public object Invoke(Delegate method)
        {
            return _Owner.Invoke(method);
        }
    }
}

namespace System.Windows.Media
{
    /// <summary>
    /// Rendering is raised on the subscribing thread about 60 times a second, as WPF does once a
    /// render pass.
    /// </summary>
    public static class CompositionTarget
    {
        private static Timer _Timer;
        private static EventHandler _Rendering;

        public static event EventHandler Rendering
        {
            add
            {
                _Rendering += value;
                if (_Timer != null) return;
                _Timer = new Timer { Interval = 16 };
                _Timer.Tick += (sender, e) => _Rendering?.Invoke(null, e);
                _Timer.Start();
            }
            remove { _Rendering -= value; }
        }
    }
}

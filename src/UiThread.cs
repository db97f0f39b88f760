using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LandeLia
{
    /// <summary>
    /// Eigener STA-Thread mit Windows-Forms-Nachrichtenschleife. Alle Zugriffe
    /// auf das Steuerelement laufen ueber diesen Thread.
    /// </summary>
    internal sealed class UiThread
    {
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private Thread _thread;
        private Control _marshal;
        private Exception _startError;

        public bool IsRunning
        {
            get { return _marshal != null && _thread != null && _thread.IsAlive; }
        }

        /// <summary>
        /// Startet den Thread und blockiert, bis die Nachrichtenschleife steht.
        /// </summary>
        public void Start()
        {
            // A start after Stop or after a failed start must not see the earlier signal or error.
            _ready.Reset();
            _startError = null;
            // Background thread, so a loop that ignores ExitThread cannot keep the host process
            // alive after Stop gives up waiting.
            _thread = new Thread(Run);
            _thread.Name = "LandeLia UI";
            _thread.IsBackground = true;
            // Windows Forms controls and the OLE calls they make need a single-threaded apartment;
            // this must be set before Start.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();

            // Run sets the event on both success and failure, so this wait always returns once the
            // marshalling control exists or has failed.
            _ready.WaitOne();
            if (_startError != null)
            {
                throw new COMException("UI-Thread konnte nicht starten: " + _startError.Message,
                                       unchecked((int)0x80004005));
            }
            Log.Write("UI-Thread gestartet (" + _thread.ManagedThreadId + ")");
        }

        private void Run()
        {
            try
            {
                // The hidden control only exists to marshal calls via Invoke/BeginInvoke onto this
                // thread.
                var host = new Control();
                // Handle jetzt erzeugen, damit Invoke auch ohne aktives Fenster geht.
                IntPtr h = host.Handle;
                _marshal = host;
            }
            catch (Exception ex)
            {
                _startError = ex;
                _ready.Set();
                return;
            }

            // Signalled only after _marshal is assigned, so Start never returns with IsRunning
            // false on success.
            _ready.Set();

            try
            {
                // Loop without a main form; it runs until ExitThread is posted from Stop.
                Application.Run();
            }
            catch (Exception ex)
            {
                Log.Write("UI-Thread beendet mit Ausnahme: " + ex);
            }
            try
            {
                if (_marshal != null) _marshal.Dispose();
            }
            catch { }
            Log.Write("UI-Thread beendet");
        }

        /// <summary>
        /// Fuehrt <paramref name="action"/> synchron auf dem UI-Thread aus. Im
        /// UI-Thread selbst geschieht das direkt.
        /// </summary>
        public void Invoke(MethodInvoker action)
        {
            var marshal = _marshal;
            // After Stop or a dead thread the action runs on the caller, so UI objects may then be
            // touched off the UI thread.
            if (marshal == null || !IsRunning)
            {
                // Kein laufender Thread: Aufruf im aktuellen Thread ausfuehren.
                action();
                return;
            }
            // Calls from the UI thread itself must not go through Invoke, which would wait on its
            // own loop.
            if (marshal.InvokeRequired)
            {
                marshal.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Beendet die Nachrichtenschleife und wartet bis zu 3 s auf das Ende
        /// des Threads.
        /// </summary>
        public void Stop()
        {
            var marshal = _marshal;
            var thread = _thread;
            if (marshal == null || thread == null)
            {
                return;
            }
            try
            {
                if (thread.IsAlive)
                {
                    // BeginInvoke, not Invoke: ExitThread must run on the UI thread, and Stop must
                    // not block waiting for a reply that the ending loop may never send.
                    marshal.BeginInvoke((MethodInvoker)
                        delegate { Application.ExitThread(); });
                }
            }
            catch (Exception ex)
            {
                Log.Write("UI-Thread Stop: " + ex.Message);
            }
            // Join is skipped when called from the UI thread itself only if it is already dead;
            // waiting is capped at 3000 ms.
            if (thread.IsAlive && !thread.Join(3000))
            {
                Log.Write("UI-Thread laeuft nach 3 s noch (Hintergrund-Thread, endet mit dem Prozess)");
            }
            // Cleared even on timeout so a later OnUi starts a fresh thread instead of reusing a
            // stopping one.
            _marshal = null;
            _thread = null;
        }
    }
}

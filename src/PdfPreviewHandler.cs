/*
 * A shell-hosted COM object that shows a PDF in the preview pane and renders thumbnails. An
 * initialize call records the source, either a file path or the whole stream copied into memory,
 * and drops any previously opened document; EnsureDocument opens lazily and caches either the
 * document or an error message, so a failed open is not retried until the next initialize. All
 * window work on the PreviewControl runs on a dedicated UI thread through OnUi, which starts that
 * thread on demand. The host sets the window and rectangle, calls DoPreview, and finally Unload,
 * which disposes the control, stops the thread and releases the document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace LandeLia
{
    [ComVisible(true)]
    [Guid(PdfPreviewHandler.ClsidString)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("QuadatoPDF.PreviewHandler")]
    public sealed class PdfPreviewHandler
        : IPreviewHandler, IOleWindow, IObjectWithSite, IPreviewHandlerVisuals,
          IInitializeWithFile, IInitializeWithItem, IThumbnailProvider
    {
        /// <summary>
        /// Kept as a constant because the Guid attribute needs a compile-time value; Clsid parses
        /// the same string.
        /// </summary>
        public const string ClsidString = "73EAD66F-2805-4A11-97AF-4CE91FCD701D";
        public static readonly Guid Clsid =
            new Guid(ClsidString);
        public const string DisplayName = "QUADATO PDF Vorschau";

        // Init (STA-Hauptthread)
        private string _path;
        /// <summary>
        /// Holds the complete stream contents after InitializeWithStream and is null after a
        /// path-based initialize; EnsureDocument checks _path first.
        /// </summary>
        private byte[] _data;
        // Fuer das Aufrufprotokoll: echte Datei, falls vorhanden.
        private string _sourcePath;
        /// <summary>
        /// Host window given to SetWindow; EnsureControl reparents the control under it.
        /// </summary>
        private IntPtr _hwndParent;
        private RECT _rect;
        /// <summary>
        /// False until SetWindow or SetRect supplies a rectangle; until then EnsureControl leaves
        /// the control bounds untouched.
        /// </summary>
        private bool _hasRect;

        // Laufzeit (UI-Thread)
        private PreviewControl _control;
        /// <summary>
        /// Created by OnUi on first use and stopped and cleared in Unload.
        /// </summary>
        private UiThread _ui;

        private object _site;
        /// <summary>
        /// Non-null only when the site given to SetSite supports IPreviewHandlerFrame; used to pass
        /// on keys the control did not consume.
        /// </summary>
        private IPreviewHandlerFrame _frame;
        private PdfDocument _doc;
        /// <summary>
        /// Together with _doc this forms a one-shot cache: while either is set EnsureDocument does
        /// nothing, and only DropDocument clears both.
        /// </summary>
        private string _docError;
        private Color _background = Color.White;
        private Color _text = Color.Black;
        /// <summary>
        /// Stays null until SetFont accepts a LOGFONT; the control then receives null as its font.
        /// </summary>
        private Font _font;

        public PdfPreviewHandler()
        {
            Log.Write("PdfPreviewHandler erzeugt (Assembly " + Pdfium.AssemblyDirectory() + ")");
        }

        // ---------------- IInitializeWithFile ----------------

        void IInitializeWithFile.Initialize(string pszFilePath, uint grfMode)
        {
            Log.Write("IInitializeWithFile.Initialize " + pszFilePath);
            // Dropping first means a repeated initialize on the same object discards the old
            // document and any cached error, so the next EnsureDocument opens the new source.
            DropDocument();
            _path = pszFilePath;
            _data = null;
            _sourcePath = ResolveSourcePath(pszFilePath);
        }

        // ---------------- IInitializeWithStream ----------------

        public void InitializeWithStream(IStream pstream)
        {
            DropDocument();
            _path = null;
            string name;
            // The stream is read completely now; the name reported by Stat may be missing or not a
            // rooted path, in which case ResolveSourcePath returns null.
            _data = ReadAll(pstream, out name);
            _sourcePath = ResolveSourcePath(name);
            Log.Write("InitializeWithStream Name='" + name + "' -> Datei " +
                      (_sourcePath ?? "(keine)"));
        }

        // ---------------- IInitializeWithItem ----------------

        void IInitializeWithItem.Initialize(IShellItem psi, uint grfMode)
        {
            string path = null;
            try
            {
                // If the item has no file-system path, GetDisplayName fails; the exception is
                // logged and path stays null, which leads to the E_FAIL below.
                psi.GetDisplayName(0x80058000u /* SIGDN_FILESYSPATH */, out path);
            }
            catch (Exception ex)
            {
                Log.Write("IInitializeWithItem: " + ex.Message);
            }
            Log.Write("IInitializeWithItem.Initialize " + path);
            // The check runs before DropDocument, so a rejected item leaves the previously
            // recorded source in place.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new COMException("Das Element ist keine Datei auf der Festplatte.",
                                       unchecked((int)0x80004005));
            }
            DropDocument();
            _path = path;
            _data = null;
            _sourcePath = ResolveSourcePath(path);
        }

        /// <summary>
        /// Ermittelt eine vorhandene Datei fuer die Anzeige im Protokoll: nur
        /// absolute Pfade auf eine existierende Datei, sonst null. Nur eine
        /// Anzeigehilfe, das PDF wird weiter aus dem Speicher geoeffnet.
        /// </summary>
        private static string ResolveSourcePath(string candidate)
        {
            try
            {
                if (!string.IsNullOrEmpty(candidate))
                {
                    if (System.IO.Path.IsPathRooted(candidate) &&
                        System.IO.File.Exists(candidate))
                    {
                        // GetFullPath normalizes a rooted path, for example resolving ".."
                        // segments.
                        return System.IO.Path.GetFullPath(candidate);
                    }
                }
            }
            catch { }
            return null;
        }

        private static byte[] ReadAll(IStream stream, out string name)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG st;
            // Flag 0 (STATFLAG_DEFAULT) asks for the name as well; cbSize then sizes the single
            // target array.
            stream.Stat(out st, 0);
            name = st.pwcsName;
            long total = st.cbSize;
            // A single byte array cannot exceed int.MaxValue elements, so larger or negative sizes
            // are rejected before allocating.
            if (total < 0 || total > int.MaxValue)
            {
                throw new PdfOpenException("Datenstrom zu gross fuer die Vorschau.");
            }
            // Seek + stueckweises Lesen: ein einzelnes Read kann bei grossen
            // Dateien unvollstaendig sein.
            stream.Seek(0, 0 /* STREAM_SEEK_SET */, IntPtr.Zero);
            var buffer = new byte[(int)total];
            // One mebibyte per read: a 2.5 MiB stream takes three reads of 1 MiB, 1 MiB and 0.5
            // MiB.
            var chunk = new byte[1 << 20];
            // Unmanaged slot where Read writes the byte count; it is zeroed before each read so a
            // call that writes nothing counts as end of data.
            IntPtr pcb = Marshal.AllocHGlobal(8);
            try
            {
                int filled = 0;
                while (filled < total)
                {
                    int want = (int)Math.Min(chunk.Length, total - filled);
                    Marshal.WriteInt32(pcb, 0);
                    stream.Read(chunk, want, pcb);
                    int got = Marshal.ReadInt32(pcb);
                    // Zero bytes read ends the loop early, leaving the buffer only partly filled.
                    if (got <= 0) break;
                    Buffer.BlockCopy(chunk, 0, buffer, filled, got);
                    filled += got;
                }
                if (filled < total)
                {
                    // Shrinks to the bytes actually delivered, for example cbSize 1000 with the
                    // stream ending after 600 yields a 600-byte array.
                    Array.Resize(ref buffer, filled);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pcb);
            }
            return buffer;
        }

        private void DropDocument()
        {
            if (_doc != null)
            {
                _doc.Dispose();
                _doc = null;
            }
            _docError = null;
        }

        private void EnsureDocument()
        {
            // Returns at once when a document or an error is already cached.
            if (_doc != null || _docError != null) return;
            Log.Write("EnsureDocument START quelle=" +
                      (_path != null ? _path : (_data != null ? "stream" : "?")));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (_path != null)
                {
                    _doc = PdfDocument.Open(new FileBlockSource(_path));
                }
                else if (_data != null)
                {
                    _doc = PdfDocument.Open(new MemoryBlockSource(_data));
                }
                else
                {
                    // Falls into the PdfOpenException handler below, so the message is stored as
                    // the cached error.
                    throw new PdfOpenException("Kein Dokument uebergeben (Initialize fehlt).");
                }
                Log.Write("Dokument geoeffnet: " + _doc.PageCount + " Seiten in " +
                          sw.ElapsedMilliseconds + " ms, Formulare=" + _doc.HasForms);
            }
            catch (PdfOpenException ex)
            {
                // PdfOpenException messages are stored as they are; any other exception gets a
                // generic prefix in the branch below.
                _docError = ex.Message;
                Log.Write("Oeffnen fehlgeschlagen: " + ex.Message);
            }
            catch (Exception ex)
            {
                _docError = "Die Vorschau konnte nicht erstellt werden: " + ex.Message;
                Log.Write("Oeffnen fehlgeschlagen: " + ex);
            }
        }

        // ---------------- UI-Thread ----------------

        private void OnUi(MethodInvoker action)
        {
            // Starts the thread lazily and again if an earlier one is no longer running.
            if (_ui == null || !_ui.IsRunning)
            {
                _ui = new UiThread();
                _ui.Start();
            }
            // The delegate runs synchronously, so the caller blocks until it finishes and may read
            // values it assigned.
            _ui.Invoke(action);
        }

        private bool HasControl
        {
            // Read on the calling thread; the UI delegates test it again because Unload may clear
            // _control in between.
            get { return _control != null && !_control.IsDisposed; }
        }

        private void EnsureControl()
        {
            OnUi(delegate
            {
                // The control is created on the UI thread so its window belongs to that thread's
                // message loop; visuals are applied before it is first shown.
                if (_control == null || _control.IsDisposed)
                {
                    _control = new PreviewControl();
                    _control.ApplyVisuals(_background, _text, _font);
                    // Handle jetzt anlegen.
                    IntPtr h = _control.Handle;
                    Log.Write("Steuerelement erzeugt hwnd=0x" + h.ToInt64().ToString("X") +
                              " auf UI-Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
                // Reparents only when the parent differs, so a later SetWindow with another host
                // window moves the control.
                if (_hwndParent != IntPtr.Zero &&
                    Native.GetParent(_control.Handle) != _hwndParent)
                {
                    Native.SetParent(_control.Handle, _hwndParent);
                }
                if (_hasRect)
                {
                    // Width and height are clamped to at least 1: a rect of 10,10-10,50 gives a
                    // 1x40 control.
                    _control.Bounds = new Rectangle(
                        _rect.Left, _rect.Top,
                        Math.Max(1, _rect.Right - _rect.Left),
                        Math.Max(1, _rect.Bottom - _rect.Top));
                }
            });
        }

        void IPreviewHandler.SetWindow(IntPtr hwnd, ref RECT prc)
        {
            Log.Write("SetWindow hwnd=0x" + hwnd.ToInt64().ToString("X") +
                      " rect=" + prc.Left + "," + prc.Top + "-" + prc.Right + "," + prc.Bottom);
            // 0x80004003 is E_POINTER.
            if (hwnd == IntPtr.Zero)
            {
                throw new COMException("SetWindow: hwnd fehlt", unchecked((int)0x80004003));
            }
            _hwndParent = hwnd;
            _rect = prc;
            _hasRect = true;
            EnsureControl();
        }

        void IPreviewHandler.SetRect(ref RECT prc)
        {
            _rect = prc;
            _hasRect = true;
            if (HasControl)
            {
                // A ref parameter cannot be captured by an anonymous method, so the rectangle is
                // copied to a local first.
                RECT rc = prc;
                OnUi(delegate
                {
                    if (HasControl)
                    {
                        _control.Bounds = new Rectangle(
                            rc.Left, rc.Top,
                            Math.Max(1, rc.Right - rc.Left),
                            Math.Max(1, rc.Bottom - rc.Top));
                    }
                });
            }
        }

        void IPreviewHandler.DoPreview()
        {
            Log.Write("DoPreview");
            // Vorher ist Fenster + Groesse zu setzen (SetWindow/SetRect).
            EnsureControl();
            // The document is opened on the calling thread; only the results are handed to the UI
            // thread as local snapshots.
            EnsureDocument();
            var doc = _doc;
            var error = _docError;
            var source = _sourcePath;
            OnUi(delegate
            {
                _control.SetSource(source);
                _control.SetDocument(doc, error);
                _control.Show();
            });
        }

        void IPreviewHandler.Unload()
        {
            Log.Write("Unload");
            if (_control != null)
            {
                // Steuerelement auf dem UI-Thread leeren, verbergen und freigeben.
                var control = _control;
                // Clearing the field before the UI call makes later HasControl checks fail while
                // the delegate still disposes the saved reference.
                _control = null;
                if (_ui != null)
                {
                    try
                    {
                        _ui.Invoke(delegate
                        {
                            if (!control.IsDisposed)
                            {
                                control.SetDocument(null, null);
                                control.Hide();
                                control.Dispose();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Unload: " + ex.Message);
                    }
                }
            }
            // Stopped only after the control was disposed, because that disposal must run on this
            // thread.
            if (_ui != null)
            {
                _ui.Stop();
                _ui = null;
            }
            // The document goes last; a later DoPreview opens it again from the recorded source.
            DropDocument();
        }

        void IPreviewHandler.SetFocus()
        {
            if (HasControl)
            {
                OnUi(delegate
                {
                    if (HasControl) _control.FocusPage();
                });
            }
        }

        void IPreviewHandler.QueryFocus(out IntPtr phwnd)
        {
            IntPtr focus = IntPtr.Zero;
            if (HasControl)
            {
                // GetFocus reports focus for the calling thread's message queue, so it is read on
                // the UI thread that owns the control.
                OnUi(delegate { focus = Native.GetFocus(); });
            }
            else
            {
                focus = Native.GetFocus();
            }
            phwnd = focus;
            if (phwnd == IntPtr.Zero)
            {
                // With no focused window the call fails with E_FAIL instead of returning a zero
                // handle.
                throw new COMException("Kein Fenster hat den Fokus", unchecked((int)0x80004005));
            }
        }

        int IPreviewHandler.TranslateAccelerator(ref MSG pmsg)
        {
            const uint WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;

            if (HasControl)
            {
                if (pmsg.message == WM_KEYDOWN || pmsg.message == WM_SYSKEYDOWN)
                {
                    // wParam kann 64 Bit breit sein; die Virtuelltaste steckt
                    // in den unteren 16 Bit.
                    Keys key = (Keys)(int)(pmsg.wParam.ToInt64() & 0xFFFF);
                    bool handled = false;
                    // handled stays false if the control was released before the delegate ran.
                    OnUi(delegate { handled = HasControl && _control.HandleNavigationKey(key); });
                    if (handled) return 0; // S_OK: Taste verbraucht
                }
            }

            // Unconsumed keys go to the frame so host accelerators keep working; an exception from
            // the frame is logged and the method falls through to S_FALSE.
            if (_frame != null)
            {
                try
                {
                    return _frame.TranslateAccelerator(ref pmsg);
                }
                catch (Exception ex)
                {
                    Log.Write("Frame.TranslateAccelerator: " + ex.Message);
                }
            }
            return 1; // S_FALSE: nicht verbraucht -> Explorer-Standardverhalten
        }

        // ---------------- IOleWindow / IObjectWithSite ----------------

        void IOleWindow.GetWindow(out IntPtr phwnd)
        {
            // Creates the control if needed, so the host can obtain a window handle even before
            // DoPreview.
            EnsureControl();
            IntPtr h = IntPtr.Zero;
            OnUi(delegate { h = _control.Handle; });
            phwnd = h;
        }

        void IOleWindow.ContextSensitiveHelp(bool fEnterMode)
        {
            // 0x80004001 is E_NOTIMPL.
            throw new COMException("ContextSensitiveHelp", unchecked((int)0x80004001));
        }

        void IObjectWithSite.SetSite(object pUnkSite)
        {
            _site = pUnkSite;
            // The cast performs a QueryInterface and yields null when the site lacks the frame
            // interface; a null site clears the frame.
            _frame = pUnkSite as IPreviewHandlerFrame;
            Log.Write("SetSite site=" + (pUnkSite != null) + " frame=" + (_frame != null));
        }

        void IObjectWithSite.GetSite(ref Guid riid, out object ppvSite)
        {
            ppvSite = null;
            if (_site == null)
            {
                throw new COMException("Kein Site gesetzt", unchecked((int)0x80004005));
            }
            // Both GetIUnknownForObject and a successful QueryInterface add a reference; each is
            // released in a finally, while GetObjectForIUnknown keeps its own reference for the
            // returned object.
            IntPtr punk = Marshal.GetIUnknownForObject(_site);
            try
            {
                IntPtr piface;
                int hr = Marshal.QueryInterface(punk, ref riid, out piface);
                if (hr < 0)
                {
                    throw new COMException("QueryInterface auf Site fehlgeschlagen", hr);
                }
                try
                {
                    ppvSite = Marshal.GetObjectForIUnknown(piface);
                }
                finally
                {
                    Marshal.Release(piface);
                }
            }
            finally
            {
                Marshal.Release(punk);
            }
        }

        // ---------------- IPreviewHandlerVisuals ----------------

        // COLORREF ist 0x00BBGGRR; Color ist 0xAARRGGBB
        private static Color FromColorRef(uint c)
        {
            // Alpha is opaque; for example COLORREF 0x00FF8000 gives red 0x00, green 0x80 and blue
            // 0xFF.
            return Color.FromArgb((int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));
        }

        void IPreviewHandlerVisuals.SetBackgroundColor(uint color)
        {
            _background = FromColorRef(color);
            ApplyVisualsOnUi();
        }

        void IPreviewHandlerVisuals.SetTextColor(uint color)
        {
            _text = FromColorRef(color);
            ApplyVisualsOnUi();
        }

        void IPreviewHandlerVisuals.SetFont(ref LOGFONT plf)
        {
            try
            {
                // A zero height or empty face name keeps the previous font; exceptions from
                // FromLogFont are logged and the visuals are still reapplied.
                if (plf.lfHeight != 0 && !string.IsNullOrEmpty(plf.lfFaceName))
                {
                    _font = Font.FromLogFont(plf);
                }
            }
            catch (Exception ex)
            {
                Log.Write("SetFont ignoriert: " + ex.Message);
            }
            ApplyVisualsOnUi();
        }

        private void ApplyVisualsOnUi()
        {
            // Without a control the values are only stored; EnsureControl applies them when it
            // creates one.
            if (!HasControl) return;
            var bg = _background;
            var fg = _text;
            var font = _font;
            OnUi(delegate { if (HasControl) _control.ApplyVisuals(bg, fg, font); });
        }

        // ---------------- IThumbnailProvider ----------------

        void IThumbnailProvider.GetThumbnail(uint cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha)
        {
            Log.Write("GetThumbnail START cx=" + cx + " quelle=" +
                      (_path != null ? _path : (_data != null ? "stream" : "?")));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            phbmp = IntPtr.Zero;
            pdwAlpha = WTS_ALPHATYPE.WTSAT_RGB;
            // Captured before EnsureDocument so the finally block can tell a document opened here
            // from one a preview already holds.
            bool opened = _doc == null;
            try
            {
                EnsureDocument();
                if (_doc == null)
                {
                    Log.Write("GetThumbnail: kein Dokument (" + (_docError ?? "?") + ")");
                    throw new COMException(_docError ?? "PDF konnte nicht geoeffnet werden",
                                           unchecked((int)0x80004005));
                }
                // cx of zero would give a zero scale, so it is rejected like an empty document.
                if (_doc.PageCount < 1 || cx < 1)
                {
                    throw new COMException("Keine Seite", unchecked((int)0x80004005));
                }
                SizeF ps = _doc.GetPageSize(0);
                // Scales the longer page side to cx: a 612x792 page at cx 256 gives scale 0.3232,
                // so w = 198 and h = 256.
                float scale = (float)cx / Math.Max(ps.Width, ps.Height);
                int w = Math.Max(1, (int)Math.Round(ps.Width * scale));
                int h = Math.Max(1, (int)Math.Round(ps.Height * scale));
                var rsw = System.Diagnostics.Stopwatch.StartNew();
                // Page index 0 is the first page; the returned HBITMAP goes to the caller through
                // phbmp.
                phbmp = _doc.RenderPageToHBitmap(0, w, h);
                Log.Write("GetThumbnail cx=" + cx + " -> " + w + "x" + h +
                          " in " + rsw.ElapsedMilliseconds + " ms (gesamt " +
                          sw.ElapsedMilliseconds + " ms)");
                if (phbmp == IntPtr.Zero)
                {
                    throw new COMException("Miniaturansicht konnte nicht erzeugt werden",
                                           unchecked((int)0x80004005));
                }
            }
            catch (Exception ex)
            {
                Log.Write("GetThumbnail FEHLER nach " + sw.ElapsedMilliseconds + " ms: " +
                          ex.GetType().Name + " " + ex.Message);
                // Rethrows the original exception so COM interop reports its HRESULT to the shell.
                throw;
            }
            finally
            {
                // A document opened only for the thumbnail is closed again: the shell may release
                // this object without Unload. A cached open error stays.
                if (opened && _doc != null) DropDocument();
            }
        }
    }
}

/*
 * Opens a local Core Foundation message port whose name ends in a random per-instance key,
 * attaches it to the main run loop, and passes each incoming message to the DataReceived
 * subscriber, replying with whatever bytes the subscriber returns. The handler is read when each
 * message arrives, so it only has to be attached before the peer sends. The peer needs the key to
 * address the port. IsSendingData stays raised while a message is being handled, so an owner can
 * wait for the reply to finish before disposing. Dispose or the finalizer invalidates and releases
 * the port and its run-loop source once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CoreFoundation;
using Foundation;
using BelvoVik.Tac.ClientServices.Mac;

namespace BelvoVik.Tac.ClientServices.Core.Gui
{
    internal class GuiDataListener : IDisposable
    {
        static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");

        // 0 means no, other means yes
        private int _disposedFlag;

        /// <summary>
        /// The key is a fresh GUID in "N" form, 32 hex digits with no dashes, so two listeners in
        /// one process get different port names.
        /// </summary>
        private readonly string _securityKey = Guid.NewGuid().ToString("N");
        public string SecurityKey
        {
            get
            {
                return _securityKey;
            }
        }

        CFMessagePort _listener;
        CFRunLoopSource _systemServicePortLoopSource;
        bool _isSendingData;

        public bool IsSendingData
        {
            get
            {
                return _isSendingData;
            }
        }

        #region Public APIs
        /// <summary>
        /// The handler receives the raw message bytes and returns the reply bytes; returning null
        /// sends no reply data.
        /// </summary>
        internal delegate byte[] ClientDataReceived(byte[] clientData);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public event ClientDataReceived DataReceived;

        public void Start()
        {
            _listener = CFMessagePort.CreateLocalPort("com.belvovik.mactaccs.useragent.gui." + _securityKey, new CFMessagePort.CFMessagePortCallBack(HandleMessageCallback), CFAllocator.Default);
            Tracer.WriteLineWithCallerInfo("_listener: \"" + _listener + "\". key: \"" + _securityKey + "\".", TraceLevel.Verbose);
            _systemServicePortLoopSource = _listener.CreateRunLoopSource();
            // Adding the source to the main run loop in the common modes means callbacks run on
            // the main thread's loop, not on the thread that called Start.
            CFRunLoop.Main.AddSource(_systemServicePortLoopSource, CFRunLoop.ModeCommon);
            Tracer.WriteLineWithCallerInfo("Exit.", TraceLevel.Verbose);
        }

        private NSData HandleMessageCallback(int type, NSData data)
        {
            Tracer.WriteLineWithCallerInfo("Enter. type: " + type + ". data: \"" + data + "\". length: " + (data == null ? null : (int?)data.Length) + ".", TraceLevel.Verbose);

            // Set before the handler runs and cleared in finally, so it stays true for the whole
            // time the reply is being built, including when the handler throws.
            _isSendingData = true;

            try
            {
                // Copying the event to a local keeps a handler removed on another thread from
                // being nulled between the check and the call.
                ClientDataReceived dataReceived = DataReceived;
                if (dataReceived != null && data != null && data.Length > 0)
                {
                    byte[] responseData = dataReceived(data.ToArray());
                    if (responseData != null)
                    {
                        return NSData.FromArray(responseData);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DumpExceptionWithCallerInfo("Error during command processing.", ex);
            }
            finally
            {
                _isSendingData = false;
                Tracer.WriteLineWithCallerInfo("Exit. type: " + type + ".", TraceLevel.Verbose);
            }
            // Reached when there is no subscriber, the message is null or empty, the handler
            // returns null, or it throws; the port then gets no reply data.
            return null;
        }
        #endregion

        ~GuiDataListener()
        {
            Dispose(false);
        }

        #region Private Utility Methods
        private void Dispose(bool disposing)
        {
            // CompareExchange flips the flag from 0 to 1 only once, so Cleanup runs a single time
            // even if Dispose and the finalizer both get here.
            if (Interlocked.CompareExchange(ref _disposedFlag, 1, 0) == 0)
            {
                Cleanup();
            }
        }

        private void Cleanup()
        {
            // Tracing is wrapped so that a failing tracer cannot stop the port from being
            // released.
            try
            {
                Tracer.WriteLineWithCallerInfo("Enter. Key: \"" + _securityKey + "\".", TraceLevel.Verbose);
            }
            catch { }


            // Both objects are invalidated before either is disposed, so the port stops delivering
            // messages before its handles go away.
            if (_systemServicePortLoopSource != null)
            {
                _systemServicePortLoopSource.Invalidate();
            }

            if (_listener != null)
            {
                _listener.Invalidate();
            }

            if (_systemServicePortLoopSource != null)
            {
                _systemServicePortLoopSource.Dispose();
                _systemServicePortLoopSource = null;
            }

            if (_listener != null)
            {
                _listener.Dispose();
                _listener = null;
            }

            try
            {
                Tracer.WriteLineWithCallerInfo("Exit.", TraceLevel.Verbose);
            }
            catch { }
        }
        #endregion
    }
}

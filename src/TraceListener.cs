using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using Telemetry.NamedPipeWrapper;
using System.ServiceModel.Security;
using System.Security.Principal;
using System.Timers;

namespace Telemetry.Tracing
{
    /// <summary>
    /// Runs one named trace session and pauses it while other processes hold known mutexes or run
    /// the CDFControl session. Requests arrive over a named pipe.
    /// </summary>
    public class TraceListener : IRunnable, IInterruptable
    {
        private Task _collectionTask;

        private readonly object _syncObject = new object();

        private readonly AotTraceCache _aotTraceCache = new AotTraceCache();

        private bool _isListenerEnabled;

        private const string SessionName = "Obrotro Telemetry";

        private UInt64 _sessionHandle;

        private EventTracePropertiesWrapper _eventTracePropertiesWrapper;

        private PipeServer<TelemetryServiceMessageTypes> _PipeServer = null;

        /// <summary>
        /// Holds the mutexes of holders that interrupted collection. Collection is resumed only by
        /// whoever empties this dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, Mutex> mutexDict = new ConcurrentDictionary<string, Mutex>();

        private readonly List<string> wellknownMutexNames = new List<string> { @"Global\CDFControlInterruptAoTMutex" };

        private System.Timers.Timer resumeCollectionTimer = null;

        /// <summary>
        /// In milliseconds: the CDFControl session is polled once every 60 seconds.
        /// </summary>
        private const int RESUME_COLLECTION_TIMER_INTERVAL = 60000;

        private const string CDFControlSessionName = "CDFCONTROL_TRACE_SESSION";

        /// <summary>
        /// The mutex check may block on WaitOne until every known holder releases, so Start can
        /// block. The pipe server starts only afterwards, so no request can race the initial check.
        /// </summary>
        public void Start()
        {
            // Check the active mutex and decide whether to start collection
            checkMutexAndStartCollection();

            _PipeServer = new PipeServer<TelemetryServiceMessageTypes>(Configuration.Current.AotProcessNamedPipeName, PipeDirection.InOut);
            _PipeServer.MessageReceived += HandleRequest;
            _PipeServer.Start();
        }

        public void Stop()
        {
            // The pipe server and timer stop first so that neither a request nor a tick can
            // restart collection once it is stopped.
            _PipeServer.Stop();
            stopResumeCollectionTimer();

            StopCollection();
        }

        public void Interrupt()
        {
            var requested = Collection.ListenerParameterParser.IsListenerEnabled("trace");
            // Collection is started or stopped only when the enabled state changes. Configuration
            // is refreshed either way.
            if (_isListenerEnabled != requested)
            {
                _isListenerEnabled = requested;
                if (_isListenerEnabled)
                {
                    StartCollection();
                }
                else
                {
                    StopCollection();
                }
            }

            _aotTraceCache.SetConfiguration();
        }

        void HandleRequest(object sender, MessageReceivedEventArgs<TelemetryServiceMessageTypes> evtArg)
        {
            switch (evtArg.MessageType)
            {
                case TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq:
                    GetAOTTraceReq req = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceReq>(evtArg.GetMessage());
                    GetAOTTraceRsp resp = null;

                    // CollectAot runs while impersonating the pipe client, so its ACL check sees
                    // the client's token rather than the service's.
                    _PipeServer.ServerStream.RunAsClient(() =>
                    {
                        resp = CollectAot(req.duration);
                    });

                    _PipeServer.Send<GetAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeGetAOTTraceRsp, resp);
                    break;
                case TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq:
                    InterruptAOTTraceReq interruptReq = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<InterruptAOTTraceReq>(evtArg.GetMessage());
                    // Check the mutex name is good one and Interrupt the AoT trace
                    InterruptAOTTraceRsp interruptResp = interruptAndWaitMutex(interruptReq.MutexName);
                    _PipeServer.Send<InterruptAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceRsp, interruptResp);
                    break;
                case TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq:
                    ResumeAOTTraceReq resumeReq= MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<ResumeAOTTraceReq>(evtArg.GetMessage());
                    ResumeAOTTraceRsp resumeResp = new ResumeAOTTraceRsp(ResumeCollection());
                    _PipeServer.Send<ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceRsp, resumeResp);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// An empty name always stops collection and arms the resume timer. Any other name stops it
        /// only if the mutex exists and is not tracked yet. The response is true only when
        /// StopCollection ran without throwing.
        /// </summary>
        private InterruptAOTTraceRsp interruptAndWaitMutex(string mutexName)
        {
            bool isFlushed = false;
            try
            {
                if (mutexName == "" || (checkMutexAndResumeCollection(mutexName)))
                {
                    StopCollection();
                    isFlushed = true;
                }
                // If the Mutex name is empty, it means it is a InterruptAoT call from CDF control
                // Start a timer to resume AoT collection when the timer is time up
                if (mutexName == "")
                {
                    startResumeCollectionTimer();
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine("InterruptAndWaitMutex Error: " + e.Message);
            }
            return new InterruptAOTTraceRsp(isFlushed);
        }

        /// <summary>
        /// Returns false if the mutex does not exist or is already tracked. Otherwise it returns at
        /// once, and a separate thread resumes collection after the holder releases the mutex.
        /// </summary>
        private bool checkMutexAndResumeCollection(string mutexName)
        {

            Mutex m;
            if (!Mutex.TryOpenExisting(mutexName, out m))
            {
                Trace.WriteLine("Mutex does not exsit with name: " + mutexName);
                return false;
            }
            if (!mutexDict.TryAdd(mutexName, m))
            {
                Trace.WriteLine("Mutex list contains the name: " + mutexName);
                return false;
            }
            // Separate thread to release the mutex
            Thread thread = new Thread(() => {
                // Interrupt call is Synchronized, Resume must wait mutex released
                mutexSafeWait(m, "Resume collection");

                // The entry is removed before the count check, so the last release sees an empty
                // dictionary and resumes.
                mutexDict.TryRemove(mutexName, out m);

                mutexSafeClose(m, "Resume collection");
                // If All mutex released then resume aot collection
                if (mutexDict.Count == 0)
                {
                    Trace.WriteLine("Resume collection for the last released mutex: " + mutexName);
                    ResumeCollection();
                }
            });
            // A new Thread is a foreground thread, so it keeps the process running until the mutex
            // is released.
            thread.Start();

            return true;
        }

        /**
         * Start the timer which interval is 60 seconds to resume AoT collection
         * The start timer function is called by InterruptAoTTrace to cover the work flow of CDF control interrupt call
         */
        private void startResumeCollectionTimer()
        {
            // The timer is created once and reused. AutoReset stays true, so it fires every
            // interval until stopped.
            if (resumeCollectionTimer == null)
            {
                resumeCollectionTimer = new System.Timers.Timer(RESUME_COLLECTION_TIMER_INTERVAL);
                resumeCollectionTimer.Elapsed += ResumeCollectionTimer_Elapsed;
            }

            if (resumeCollectionTimer.Enabled)
            {
                // Timer is running do nothing
                return;
            }

            resumeCollectionTimer.Start();
            Trace.WriteLine("Resume Collection Timer started");
        }

        private void stopResumeCollectionTimer()
        {
            if (resumeCollectionTimer == null || !resumeCollectionTimer.Enabled)
            {
                // Timer is not running do nothing
                return;
            }

            resumeCollectionTimer.Stop();
            Trace.WriteLine("Resume Collection Timer stopped");
        }

        /// <summary>
        /// Runs on a thread-pool thread. Stopping the timer first keeps a later tick from resuming
        /// a second time.
        /// </summary>
        private void ResumeCollectionTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Query the CDFControl trace session on each timer tick
            // If the trace session is closed then resume the collection
            // Session Name is defined by CDFControl
            if (!isTraceSessionExist(CDFControlSessionName))
            {
                resumeCollectionTimer.Stop();
                Trace.WriteLine("Resume Collection Timer stopped and resume collection when CDFControl trace session closed");
                ResumeCollection();
            }
        }

        /// <summary>
        /// Queries by name with a zero handle. Any non-zero status, not only "not found", counts as
        /// no session.
        /// </summary>
        private bool isTraceSessionExist(string sessionName)
        {
            var eventTraceProperties = new EventTracePropertiesWrapper();
            int result = TraceEventNativeMethods.ControlTrace(0, sessionName, eventTraceProperties.NativePointer, (uint)TraceEventNativeMethods.EventTraceControl.Query);
            return result == 0;
        }

        /** 
         *  From CDF9.1, Interrupt/Resume Aot Trace might be called multiple times concurrently.
         *  Interrupt call need be synchronized.
         *  If the interrupt call is first one, it shall mutex call to block the other coming calls until interrupt call completed.
         *  If the interrupt call is not first one, (the other coming calls) it should wait mutex until the interrupt call completed.
         */
        private bool ResumeCollection()
        {
            // Stop Redundant timer
            stopResumeCollectionTimer();

            // Returns false only when StartCollection throws. A disabled listener counts as
            // success without starting anything.
            try
            {
                StartCollection();
            }
            catch(Exception e)
            {
                Trace.WriteLine("Resume Collection Exception: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every exception is logged and swallowed, so callers go on as if the mutex had been
        /// released.
        /// </summary>
        private void mutexSafeWait(Mutex mutex, string caller)
        {
            // Only wait for the holder to release the mutex: release it again at once.
            try {
                mutex.WaitOne();
                mutex.ReleaseMutex();
            } catch (AbandonedMutexException e) {
                Trace.WriteLine(caller + " wait mutex raised AbandonedMutexException: " + e.Message);
                // An abandoned mutex still passes ownership to this thread, so it must be released
                // here as well.
                mutex.ReleaseMutex();
            } catch (ObjectDisposedException e) {
                Trace.WriteLine(caller + " wait mutex raised ObjectDisposedException: " + e.Message);
            } catch (InvalidOperationException e) {
                Trace.WriteLine(caller + " wait mutex raised InvalidOperationException: " + e.Message);
            } catch (Exception e) {
                Trace.WriteLine(caller + " wait mutex raised UnkownException: " + e.Message);
            }
        }

        private void mutexSafeClose(Mutex mutex, string caller)
        {
            try {
                mutex.Close();
            } catch (Exception e) {
                Trace.WriteLine(caller + " close Mutex Exception: " + e.Message);
            }
        }

        /** 
         * Check the active mutex CDFControl
         * There might be multiple mutex active when start collection:
         * The first active mutex shall be CDFControl mutex in this case
         * CDFControl create mutex again to change AoT trace configuration
         * Should stop the trace first and start new trace later in this case
         * CDF9.1 change to singleton class create static mutex name, so the mutex name must be the fixed name.
         */

        private void checkMutexAndStartCollection()
        {
            // Blocks the caller until every tracked mutex has been released, including ones left
            // from earlier interrupts.
            Trace.WriteLine("Start collection check active mutex");
            foreach (string name in wellknownMutexNames)
            {
                if (mutexDict.ContainsKey(name))
                {
                    Trace.WriteLine("Mutex list contains the name: " + name);
                }

                Mutex m;
                if (!Mutex.TryOpenExisting(name, out m))
                {
                    Trace.WriteLine("Mutex is not exsit with name: " + name);
                }
                else if(!mutexDict.TryAdd(name, m))
                {
                    Trace.WriteLine("Mutex list contains the redundant name: " + name);
                    mutexSafeClose(m, "Start collection");
                }
            }

            // Iterates over a snapshot because entries are removed here and by the resume threads.
            // ContainsKey skips entries those threads already removed.
            foreach (string k in mutexDict.Keys.ToList())
            {
                if (mutexDict.ContainsKey(k))
                {
                    Mutex m = mutexDict[k];
                    mutexSafeWait(m, "Start collection");
                    mutexDict.TryRemove(k, out m);
                    mutexSafeClose(m, "Start collection");
                }
            }

            // if mutex list is empty start collection without wait mutex
            if (mutexDict.Count == 0)
            {
                // If an interrupt added a mutex meanwhile, nothing starts here; its release thread
                // resumes instead. A running CDFControl session defers the start to the timer.
                if (isTraceSessionExist(CDFControlSessionName)) {
                    // If CDFControl session exist delay AoT collection
                    Trace.WriteLine("Delay start collection when CDFControl trace session exist");
                    startResumeCollectionTimer();
                } else {
                    Trace.WriteLine("Start collection without any active mutex");
                    StartCollection();
                }
            }
        }

        private void StartCollection()
        {
            // The flag is re-read on every start, so a disabled listener returns without touching
            // the session or the cached files.
            _isListenerEnabled = Collection.ListenerParameterParser.IsListenerEnabled("trace");
            if (!_isListenerEnabled)
            {
                // the trace collection is not enabled.
                return;
            }

            // Configuration is applied before DoCollection reads the file name and size limit from
            // the cache.
            _aotTraceCache.SetConfiguration();
            _aotTraceCache.CleanTraceFiles();

            // _collectionTask is replaced on each start and never reset, so StopCollection always
            // acts on the latest session.
            _collectionTask = Task.Run(() => { DoCollection(); });
        }

        private void StopCollection()
        {
            Trace.WriteLine("StopCollection: Entry");

            if (_collectionTask == null)
            {
                // the trace collection was never started.
                return;
            }

            // Waits for session setup so that _sessionHandle and the properties wrapper are set
            // before stopping. If DoCollection threw, Wait rethrows it as an AggregateException
            // and the stop call below is skipped.
            _collectionTask.Wait();

            var status = TraceEventNativeMethods.ControlTrace(_sessionHandle, null, _eventTracePropertiesWrapper.NativePointer, (uint) TraceEventNativeMethods.EventTraceControl.Stop);

            Trace.WriteLine($"StopCollection: Trace Session Control Query status = {status}");
        }

        private void DoCollection()
        {
            EnsureTraceSessionIsInitialized();
            EnableAllProviders();
        }

        private void EnableAllProviders()
        {
            foreach (var provider in ProviderWhiteList.Providers)
            {
                var guid = provider.guid;

                var status = TraceEventNativeMethods.EnableTraceEx2(_sessionHandle,
                    ref guid,
                    1,
                    provider.traceLevel,
                    provider.classFlags,
                    0,
                    0,
                    IntPtr.Zero);

                // A failing provider is only logged; the remaining providers are still enabled.
                if (status != 0)
                {
                    Trace.WriteLine($"EnableAllProviders: status = {status}");
                }
            }
        }

        private void EnsureTraceSessionIsInitialized()
        {
            _eventTracePropertiesWrapper = new EventTracePropertiesWrapper();

            int status = TraceEventNativeMethods.ControlTrace(0, SessionName, _eventTracePropertiesWrapper.NativePointer, (UInt32)TraceEventNativeMethods.EventTraceControl.Query);

            Trace.WriteLine($"EnsureTraceSessionIsInitialized: Trace Session Control Query status = {status}");

            // A session still running under the same name is stopped first, because StartTrace
            // fails while the name is in use.
            if (status == 0) // 0 == ERROR_SUCCESS
            {
                status = TraceEventNativeMethods.ControlTrace(0, SessionName, _eventTracePropertiesWrapper.NativePointer, (UInt32)TraceEventNativeMethods.EventTraceControl.Stop);

                Trace.WriteLine($"EnsureTraceSessionIsInitialized: Trace Session Control Stop status = {status}");
            }

            // Properties are filled after the query and stop calls, which use the same wrapper.
            SetEventTraceProperties();

            status = TraceEventNativeMethods.StartTrace(out _sessionHandle,
                SessionName,
                _eventTracePropertiesWrapper.NativePointer);

            // A start failure is only logged; EnableAllProviders still runs with whatever handle
            // was returned.
            Trace.WriteLine($"EnsureTraceSessionIsInitialized: Start Trace Session status = {status}");
        }

        private void SetEventTraceProperties()
        {
            _eventTracePropertiesWrapper.LoggerName = SessionName;

            // Each start gets a new file name, so every flush begins a new trace file.
            var traceFileName = _aotTraceCache.GetNewAotFileName();
            var traceFileFullPath = Path.Combine(_aotTraceCache.TraceLocation, traceFileName);

            _eventTracePropertiesWrapper.LogFileName = traceFileFullPath;
            _eventTracePropertiesWrapper.MaximumFileSizeInMB = _aotTraceCache.MaxAotTraceSizeInMB;
        }

        /// <summary>
        /// Runs while impersonating the pipe client. events and metaData are always returned empty.
        /// traceFiles stays null when the ACL check or anything else throws.
        /// </summary>
        public GetAOTTraceRsp CollectAot(int traceDuration)
        {
            FileInfo[] traceFiles = null;
            var metaData = new List<TraceItem>();
            var events = new List<TraceItem>();

            try {
                // Check if the client is authorized by reading and matching the ACLs with the user token
                ACLChecker checker = new ACLChecker();
                if (!checker.AllowAccess(WindowsIdentity.GetCurrent())) {
                    throw new SecurityAccessDeniedException("ACL check fails, skip collecting");
                }

                // Stopping and restarting the session writes out buffered events, so the files
                // listed next include them.
                flushTrace();
                lock (_syncObject)
                {
                    traceFiles = _aotTraceCache.GetTraceFilesByTime(traceDuration);
                }
            }
            catch (Exception e) {
                Trace.WriteLine("CollectAot exception: " + e.Message);
            }

            return new GetAOTTraceRsp(events, metaData, traceFiles);
        }

        /// <summary>
        /// Errors are only logged, and CollectAot still lists files after a failed flush. If
        /// StopCollection throws, StartCollection does not run.
        /// </summary>
        private void flushTrace()
        {
            // Interrupt / Resume Trace to flush the trace logs in trace buffer
            try
            {
                Trace.WriteLine("Flush AoT trace start");
                StopCollection();
                StartCollection();
                Trace.WriteLine("Flush AoT trace end");
            }
            catch (Exception e)
            {
                Trace.WriteLine("Flush AoT trace failure: " + e.Message);
            }
        }
    }
}

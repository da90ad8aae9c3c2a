/*
 * Drives a real TraceListener against ETW. Sessions are probed and created by name through
 * ControlTrace and StartTrace, and the listener's pipe is reached by a client that frames messages
 * as PipeServer does. Each test edits the configuration file, and Dispose stops any CDFControl
 * session left running, stops the listener and restores the file. Waits poll every 100 ms up to a
 * deadline, so a false result after a wait shows the session stayed down that long.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Telemetry.NamedPipeWrapper;
using Telemetry.Tracing;
using Xunit;
using static Telemetry.TelemetryServiceMessageTypes;

namespace Telemetry.Tests
{
    // The listener as the start joins it, with the stand-in's sessions and a client on the pipe playing the peers.
    public sealed class TraceListenerTests : IDisposable
    {
        private const string SessionName = "Obrotro Telemetry";
        /// <summary>
        /// A session of this name, started by the tests, is the CDFControl session that the
        /// listener yields to.
        /// </summary>
        private const string CDFControlSessionName = "CDFCONTROL_TRACE_SESSION";

        private readonly ConfigurationFile _configuration = new ConfigurationFile();
        private readonly Tracing.TraceListener _listener = new Tracing.TraceListener();

        public void Dispose()
        {
            // A CDFControl session left running by a failed test is stopped first, because the
            // listener waits on it.
            ControlSession(CDFControlSessionName, TraceEventNativeMethods.EventTraceControl.Stop);
            _listener.Stop();
            _configuration.Dispose();
        }

        [Fact]
        public void StartTracesTheConfiguredProvidersAndStopEndsTheSession()
        {
            // Files present before the start are noted so that exactly one new trace file can be
            // traced to this start.
            var before = TraceFiles();
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));

            var traceFile = Assert.Single(TraceFiles().Except(before));
            var provider = Configuration.Current.Providers[0].guid.ToString();
            // The first configured provider's GUID, as text, must appear in the file within 10
            // seconds.
            Assert.True(WaitFor(() => File.ReadAllText(traceFile).Contains(provider), 10));

            _listener.Stop();
            Assert.False(SessionRuns(SessionName));
        }

        [Fact]
        public void InterruptStopsAndStartsTheSessionAsTheConfigurationSays()
        {
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));

            _configuration.Set("ListenerParameters", "trace=false");
            // Interrupt re-reads the configuration, and trace=false must end the session before
            // Interrupt returns.
            _listener.Interrupt();
            Assert.False(SessionRuns(SessionName));

            _configuration.Set("ListenerParameters", "trace=true");
            _listener.Interrupt();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));
        }

        [Fact]
        public void StartWaitsForCDFControlsSessionToEnd()
        {
            // The CDFControl session starts before the listener, and 0 means StartTrace succeeded.
            Assert.Equal(0, StartSession(CDFControlSessionName));
            _listener.Start();
            Assert.False(WaitFor(() => SessionRuns(SessionName), 2));

            ControlSession(CDFControlSessionName, TraceEventNativeMethods.EventTraceControl.Stop);
            // The long wait allows for the listener noticing the end of the CDFControl session
            // only some time later.
            Assert.True(WaitFor(() => SessionRuns(SessionName), 70));
        }

        [Fact]
        public void StartWaitsForCDFControlsMutexAndLeavesItFree()
        {
            using (var mutex = new Mutex(true, @"Global\CDFControlInterruptAoTMutex"))
            {
                // Start runs on its own thread because it blocks while this test holds the mutex.
                var start = new Thread(_listener.Start);
                start.Start();
                Assert.False(WaitFor(() => SessionRuns(SessionName), 2));

                mutex.ReleaseMutex();
                Assert.True(start.Join(10000));
                Assert.True(WaitFor(() => SessionRuns(SessionName), 10));
                Assert.True(mutex.WaitOne(0));
                mutex.ReleaseMutex();
            }
        }

        [Fact]
        public void StopEndsAListenerWhoseSessionNeverStarted()
        {
            _configuration.Set("ListenerParameters", "trace=false");
            _listener.Start();
            Assert.False(SessionRuns(SessionName));

            // With tracing disabled no session ever started, and Stop must still return.
            _listener.Stop();
        }

        [Fact]
        public void GetAOTTraceHandsTheFlushedFilesOfTheWindowToAllowedUsersOnly()
        {
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));
            Thread.Sleep(100);

            // Taken before the request, so files flushed for this request carry a write time at or
            // after it.
            var requested = DateTime.UtcNow;
            var response = Request<GetAOTTraceRsp>(MsgTypeGetAOTTraceReq, new GetAOTTraceReq { duration = 60 });
            var written = response.Files.Select(file => new FileInfo(file.FullName).LastWriteTimeUtc).ToList();
            Assert.NotEmpty(written);
            // Every file must fall in the 60-second window, and at least one must have been
            // written after the request.
            Assert.All(written, time => Assert.True(time >= requested.AddSeconds(-60)));
            Assert.Contains(written, time => time >= requested);

            // An ACL that names only another user refuses the test account, and the refusal shows
            // as null Files.
            _configuration.Set("AotTraceAcl", new JArray("someone-else"));
            Assert.Null(Request<GetAOTTraceRsp>(MsgTypeGetAOTTraceReq, new GetAOTTraceReq { duration = 60 }).Files);
        }

        [Fact]
        public void InterruptFromCDFControlStopsTheSessionUntilCDFControlsSessionIsGone()
        {
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));

            // With an empty mutex name the reply must report a flush, and the session must already
            // be stopped when the reply arrives.
            Assert.True(Request<InterruptAOTTraceRsp>(MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "" }).IsFlushed);
            Assert.False(SessionRuns(SessionName));

            // CDFControl traces through the timer's first tick; at the next one after it has stopped, the session is back.
            Assert.Equal(0, StartSession(CDFControlSessionName));
            Assert.False(WaitFor(() => SessionRuns(SessionName), 65));
            ControlSession(CDFControlSessionName, TraceEventNativeMethods.EventTraceControl.Stop);
            Assert.True(WaitFor(() => SessionRuns(SessionName), 65));
        }

        [Fact]
        public void InterruptNamingAMutexStopsTheSessionWhileTheMutexIsHeld()
        {
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));

            // A mutex that doesn't exist gives no flush, and the session keeps running.
            Assert.False(Request<InterruptAOTTraceRsp>(MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "TelemetryTestsNoSuchMutex" }).IsFlushed);
            Assert.True(SessionRuns(SessionName));

            // Created owned by this thread, so the listener's wait on it lasts until ReleaseMutex.
            using (var mutex = new Mutex(true, "TelemetryTestsMutex"))
            {
                Assert.True(Request<InterruptAOTTraceRsp>(MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "TelemetryTestsMutex" }).IsFlushed);
                Assert.False(WaitFor(() => SessionRuns(SessionName), 2));
                mutex.ReleaseMutex();
                Assert.True(WaitFor(() => SessionRuns(SessionName), 10));

                // The listener only waited for the mutex: it is free to be taken again.
                Assert.True(mutex.WaitOne(0));
                mutex.ReleaseMutex();
            }
        }

        [Fact]
        public void ResumeStartsTheSessionAfterAnInterrupt()
        {
            _listener.Start();
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));
            Assert.True(Request<InterruptAOTTraceRsp>(MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "" }).IsFlushed);

            // Resume must bring the session back without any CDFControl session or mutex involved.
            Assert.True(Request<ResumeAOTTraceRsp>(MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).IsResumed);
            Assert.True(WaitFor(() => SessionRuns(SessionName), 10));
        }

        /// <summary>
        /// Frames the request as PipeServer does and reads one reply, whose type must be the
        /// request's type plus one.
        /// </summary>
        private static TResponse Request<TResponse>(TelemetryServiceMessageTypes type, object request)
        {
            using (var client = new NamedPipeClientStream(".", Configuration.Current.AotProcessNamedPipeName, PipeDirection.InOut))
            {
                // Waits up to 10 seconds for the listener's pipe to accept a connection.
                client.Connect(10000);
                var body = new MemoryStream();
                new XmlSerializer(request.GetType()).Serialize(body, request);
                var writer = new BinaryWriter(client);
                writer.Write((int)type);
                writer.Write((int)body.Length);
                writer.Write(body.ToArray());
                writer.Flush();

                var reader = new BinaryReader(client);
                Assert.Equal(type + 1, (TelemetryServiceMessageTypes)reader.ReadInt32());
                return MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<TResponse>(reader.ReadBytes(reader.ReadInt32()));
            }
        }

        /// <summary>
        /// ControlTrace with Query returns 0 only while a session of that name exists.
        /// </summary>
        private static bool SessionRuns(string sessionName)
        {
            return ControlSession(sessionName, TraceEventNativeMethods.EventTraceControl.Query) == 0;
        }

        private static int StartSession(string sessionName)
        {
            // Starts a session whose properties are zero apart from the header fields the wrapper
            // writes, and returns the Win32 code.
            return TraceEventNativeMethods.StartTrace(out _, sessionName, new EventTracePropertiesWrapper().NativePointer);
        }

        private static int ControlSession(string sessionName, TraceEventNativeMethods.EventTraceControl control)
        {
            return TraceEventNativeMethods.ControlTrace(0, sessionName, new EventTracePropertiesWrapper().NativePointer, (uint)control);
        }

        private static string[] TraceFiles()
        {
            var location = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.Current.AotTraceLocation);
            // The folder may not exist before the listener's first start, so an empty list is
            // returned then.
            return Directory.Exists(location) ? Directory.GetFiles(location) : new string[0];
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked every 100 ms, and the result is false only when a check
            // fails after the deadline has passed.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}

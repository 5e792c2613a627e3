using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Handles incoming PRX data and notifies when errors occur.
    /// </summary>
    class InboundManager : IRingBufferStreamWithReadTrackingReceiver
    {
        /// <summary>
        /// Holds the event args for the InboundError event
        /// </summary>
        public class InboundErrorEventArgs : EventArgs
        {
            private Exception exception;

            /// <summary>
            /// Initialization
            /// </summary>
            public InboundErrorEventArgs(Exception e)
                : base()
            {
                exception = e;
            }

            /// <summary>
            /// Get the Exception associated with the error.
            /// </summary>
            public Exception Exception
            {
                get
                {
                    return exception;
                }
            }
        }

        /// <summary>
        /// Handle a fatal inbound error
        /// </summary>
        public event EventHandler<InboundErrorEventArgs> InboundError;

        /// <summary>
        /// Guarded by lock(this), because the cleanup continuation runs on another thread.
        /// </summary>
        private Task inboundManagerTask;
        private Task inboundManagerCleanupTask;
        private CancellationTokenSource inboundManagerTaskCancel;
        private InboundHandler inboundHandler;
        private InboundTaskState inboundManagerTaskState;
        private OutboundManager outboundManager;
        private PlaybackTimeKeeper timeKeeper;

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="om">OutboundManager instance</param>
        /// <param name="ptk">PlaybackTimeKeeper instance</param>
        public InboundManager(OutboundManager om, PlaybackTimeKeeper ptk)
            : base()
        {
            this.outboundManager = om;
            this.timeKeeper = ptk;
            this.inboundManagerTaskCancel = null;
            this.inboundManagerTask = null;
            this.inboundHandler = null;
            this.inboundManagerCleanupTask = null;
        }

        /// <summary>
        /// Start the InboundManager task.
        /// </summary>
        /// <param name="r">RingBufferStreamWithReadTracking instance.</param>
        /// <param name="d">PrxGraphicsDisplay.  This is the target device.</param>
        public void Start(RingBufferStreamWithReadTracking r, PrxGraphicsDisplay d)
        {
            try
            {
                Task inboundManagerCleanupTaskToWaitOn = null;

                // The cleanup task is only captured under the lock and awaited outside it, because
                // the continuation takes the same lock.
                lock (this)
                {
                    inboundManagerCleanupTaskToWaitOn = inboundManagerCleanupTask;
                }

                if (inboundManagerCleanupTaskToWaitOn != null)
                {
                    //
                    // The last InboundTask didn't finish shut down yet.  Wait till that happens,
                    // before starting the new task.
                    //
                    inboundManagerCleanupTaskToWaitOn.Wait();
                }

                lock (this)
                {
                    // A new state per start, so the first handler is always DOS.
                    inboundManagerTaskState = new InboundTaskState(r, d);
                    inboundManagerTaskCancel = new CancellationTokenSource();


                    //
                    // IMPORTANT: LongRunning needed here. Without this option, the task can be schedured on the same thread as the tasks that are spawned
                    // from here. When that happens, there is a deadlock. 
                    //
                    inboundManagerTask = new Task(InboundManagerTask, inboundManagerTaskState, inboundManagerTaskCancel.Token, TaskCreationOptions.LongRunning);
                    //
                    // Perform any cleanup
                    //
                    inboundManagerCleanupTask = inboundManagerTask.ContinueWith((arg) =>
                    {
                        Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundManager: Task stopped");
                        lock (this)
                        {
                            inboundManagerCleanupTask = null;
                            this.inboundManagerTask = null;
                            this.inboundManagerTaskCancel = null;


                            if (this.inboundManagerTaskState != null)
                            {
                                // Drops the display reference so a stopped task does not keep it
                                // alive.
                                this.inboundManagerTaskState.Display = null;
                                this.inboundManagerTaskState = null;
                            }
                        }
                    });

                    inboundManagerTask.Start();
                }
            }
            catch (Exception e)
            {
                // Resets the same fields the continuation would, so a later Start is not blocked.
                lock (this)
                {
                    inboundManagerCleanupTask = null;
                    this.inboundManagerTask = null;
                    this.inboundManagerTaskCancel = null;


                    if (this.inboundManagerTaskState != null)
                    {
                        this.inboundManagerTaskState.Display = null;
                        this.inboundManagerTaskState = null;
                    }
                }
                throw e;
            }
        }

        /// <summary>
        /// Request to stop InboundManager
        /// </summary>
        public void RequestStop()
        {
            lock (this)
            {
                if (this.inboundManagerTask != null)
                {
                    // Only signals the task. The loop keeps draining while the stream still holds
                    // data.
                    inboundManagerTaskCancel.Cancel();
                }
            }
        }

        /// <summary>
        /// Wait for InboundManager to stop
        /// </summary>
        public void WaitForStop()
        {
            Task taskToWaitOn = null;

            lock (this)
            {
                // Returns at once if no task was started or cleanup already ran.
                if (this.inboundManagerTask == null)
                {
                    return;
                }
                else
                {
                    taskToWaitOn = inboundManagerTask;
                }
            }

            if (taskToWaitOn != null)
            {
                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundManager.WaitForStop: Waiting for task to stop");
                try
                {
                    taskToWaitOn.Wait();
                }
                catch (AggregateException) when (taskToWaitOn.IsCanceled)
                {
                    // A stop asked for before the task ran cancels it unstarted.
                }

                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundManager.WaitForStop: Task stopped");
            }
        }

        /// <summary>
        /// Switch to the InboundHandler associated with the current mode.
        /// </summary>
        /// <param name="state">InboudnTaskState instance</param>
        public void SwitchMode(InboundTaskState state)
        {
            // An unlisted mode keeps the previous inbound handler, but the outbound side is still
            // switched.
            switch (state.CurrentMode)
            {
                case Proxy.Mono.Gui.ProxyGui.ScreenProtocol.DOS:
                    inboundHandler = new InboundHandlerDOS(state.ReadStream, state.Display);
                    break;

                case Proxy.Mono.Gui.ProxyGui.ScreenProtocol.UMSC:
                    inboundHandler = new InboundHandlerSSP2007(state.ReadStream, state.Display);
                    break;

                case Proxy.Mono.Gui.ProxyGui.ScreenProtocol.Windows:
                    inboundHandler = new InboundHandlerWindows(state.ReadStream, state.Display);
                    break;
            }
            outboundManager.SwitchMode(state.CurrentMode);
        }

        /// <summary>
        /// This is an inbound manager task that runs in the background.
        /// It will die when there is no more data in the streams or when
        /// the task is canceled.
        /// </summary>
        /// <param name="TaskStateObj">InboundTaskState instance</param>
        private void InboundManagerTask(Object TaskStateObj)
        {
            InboundTaskState state = null;

            try
            {
                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundManager.InboundManagerTask start");

                state = ((InboundTaskState)TaskStateObj);
                SwitchMode(state);

                timeKeeper.RendererPlaybackStarted();

                state.ReadStream.SetReceiver(this);

                // Runs until cancelled, then keeps going until the ring buffer is empty, so
                // buffered commands are still drawn.
                while ((!inboundManagerTaskCancel.IsCancellationRequested) || ((inboundManagerTaskCancel.IsCancellationRequested == true) && (state.ReadStream.Length != 0)))
                {
                    // Once cancelled, render pacing is skipped so the drain finishes quickly.
                    if (!inboundManagerTaskCancel.IsCancellationRequested)
                    {
                        timeKeeper.PerformRenderWait();
                    }
                    Proxy.Mono.Gui.ProxyGui.ScreenProtocol newMode = inboundHandler.InterpretNextCommand();
                    // A handler that reports another mode is replaced by a new one on the same
                    // stream.
                    if (state.CurrentMode != newMode)
                    {
                        state.CurrentMode = newMode;
                        SwitchMode(state);
                    }
                }
            }
            catch (EndOfStreamException e)
            {
                // End of stream after a stop request is expected and not reported.
                if (!inboundManagerTaskCancel.IsCancellationRequested)
                {
                    NotifyError(e);
                }
            }
            catch (UnsupportedScreenModeError e)
            {
                // When playback timing is enabled, an unsupported mode is reported as a
                // recording-format error.
                if (timeKeeper.Enabled)
                {
                    NotifyError(new UnsupportedRecordingFormatError());
                }
                else
                {
                    NotifyError(e);
                }
            }
            catch (Exception e)
            {
                NotifyError(e);
            }
            finally
            {
                if (state != null)
                {
                    // Detaching stops BytesRead callbacks once the task is gone.
                    state.ReadStream.ClearReceiver();
                }
            }

            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundManagerTask exiting ( IsCancellationRequested={0} )", this.inboundManagerTaskCancel.IsCancellationRequested);
        }

        /// <summary>
        /// Notify an error
        /// </summary>
        /// <param name="e">Exception to notify of</param>
        private void NotifyError(Exception e)
        {
            // Raised on the task thread; with no subscribers the error is dropped.
            if (InboundError != null)
            {
                InboundError(this, new InboundErrorEventArgs(e));
            }
        }

        /// <summary>
        /// Notify InboundManager of new reader position in ring buffer.
        /// </summary>
        /// <param name="p">Position reader has read to</param>
        public void BytesRead(long p)
        {
            // Called by the ring buffer stream as the handler consumes bytes; feeds playback
            // timing.
            this.timeKeeper.UpdateRendererDataPosition(p);
        }
    }
}

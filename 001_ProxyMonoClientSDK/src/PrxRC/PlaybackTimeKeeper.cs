/*
 * Paces replay of a recorded session against wall-clock time. QueuedBytes, ReceivedTime and
 * ReceivedTick map incoming bytes to stream time as an ordered slot list. The renderer reports
 * consumed bytes through UpdateRendererDataPosition and calls PerformRenderWait, which sleeps
 * until speed-scaled real time reaches the next unconsumed slot. A 100 ms timer advances a
 * virtualized position between slots, raises PositionChanged and detects session end. Seek enters
 * a Seeking state that completes after a ReceivedMediumStart checkpoint followed by stream time at
 * or past the target. opLock guards state changes, the timeSlots lock guards timing fields, and
 * positionTimerSync guards the timer.
 */
#pragma warning disable 162
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Proxy.Mono.Utility;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class PlaybackTimeKeeper
    {
        
        /// <summary>
        /// Guards creation and disposal of positionTimer. OnPositionTimerElapsed takes it with
        /// TryEnter, so a tick is skipped while another tick, a start or a stop holds it.
        /// </summary>
        private object positionTimerSync = new object();
        public event EventHandler<PlaybackTimeKeeperPositionChangedEventArgs> PositionChanged;

        public event EventHandler<PlaybackTimeKeeperStateChangeEventArgs> StateChanged;

        public event EventHandler EndOfSession;

        public event EventHandler SeekComplete;

        /// <summary>
        /// A count, so slot lastByte values are this count minus one; it is reset to 0 on restart,
        /// on medium start and on a seek from Stopped.
        /// </summary>
        private long streamInputPosition = 0; // bytes read from stream

        /// <summary>
        /// Stays -1 until ReceiveEndOfSession fills it; the timer's end-of-session checks test for
        /// that -1.
        /// </summary>
        private long streamLastByte = 0;      // byte pos of last byte from stream

        /// <summary>
        /// Relative to StartingBytePosition, which UpdateRendererDataPosition subtracts. It is
        /// compared both with slot lastByte indexes and with byte counts.
        /// </summary>
        private long rendererStreamBytesRead = 0; // bytes decoded by renderer

        private TimeSpan streamInputCurrentTime = TimeSpan.Zero; // current stream time

        /// <summary>
        /// TimeSpan.MinValue means nothing has been rendered yet; PerformRenderWait sets it to each
        /// slot's time once that slot's wait ends.
        /// </summary>
        private TimeSpan rendererLastRenderedPosition = TimeSpan.Zero;
        /// <summary>
        /// Outside resets and seeks, the timer only ever moves this forward, because it takes the
        /// Max of the old and new values.
        /// </summary>
        private TimeSpan virtualizedPosition = TimeSpan.Zero; // position updates based using timer

        /// <summary>
        /// Together with timerStartTimerPosition this forms the time base: real position = (Now -
        /// timerStartTime) + timerStartTimerPosition. Starting the timer, a speed change and seek
        /// completion rebase both.
        /// </summary>
        private DateTime timerStartTime = DateTime.MinValue;
        private TimeSpan timerStartTimerPosition = TimeSpan.Zero;

        /// <summary>
        /// Ordered by byte index, each entry giving the stream time of the bytes up to its
        /// lastByte; the list also serves as the lock object for the time-base fields.
        /// </summary>
        private List<TimeSlotEntry> timeSlots;
        private Timer positionTimer = null;
        private DateTime positionTimerLastSignal = DateTime.MinValue;

        /// <summary>
        /// Zero until ReceivedSessionLength supplies a length; the timer stops playback once the
        /// virtualized position reaches it.
        /// </summary>
        private TimeSpan endingTimePosition = TimeSpan.Zero;

        private PlaybackTimeKeeperStateEnum currentState = PlaybackTimeKeeperStateEnum.Stopped;
        private EventWaitHandle waitCancelEvent;                 // for cancel playback timing wait

        private EventWaitHandle waitPlaybackResumeEvent;         // for pausing (must set to start resume)

        /// <summary>
        /// Auto-reset; UpdateRendererDataPosition sets it and WaitForRendererToConsumeData waits on
        /// it.
        /// </summary>
        private EventWaitHandle updatedRendererDataPosition;

        // Later vars for seeking support

        private TimeSpan pendingSeekPosition;
        /// <summary>
        /// The state a finished seek returns to. It is captured only when a seek starts from a
        /// state other than Seeking, so chained seeks return to the state before the first one.
        /// </summary>
        private PlaybackTimeKeeperStateEnum stateBeforeSeek;
        private long startingBytePosition = 0;

        // Control vars

        private bool enabled = false;
        /// <summary>
        /// The ReceivedMediumStart checkpoint for a seek. The second flag records that the first
        /// time after that checkpoint was at or before the target; a seek completes only when both
        /// flags are true and stream time has reached the target.
        /// </summary>
        private bool seekCheckPointWasReceived = false;
        private bool timeAfterSeekCheckPointWasReceived = false;

        private object opLock;

        /// <summary>
        /// The real position at the previous timer tick; each tick advances by the real time since
        /// then, times the multiplier.
        /// </summary>
        private TimeSpan lastRealPosition = TimeSpan.Zero;
        /// <summary>
        /// Playback speed: PerformRenderWait divides wait times by it and the timer multiplies its
        /// advance by it.
        /// </summary>
        private double multiplier = 1;

        /// <summary>
        /// A value type, so QueuedBytes copies the last entry, changes it and writes it back into
        /// the list.
        /// </summary>
        struct TimeSlotEntry
        {
            public long lastByte;
            public TimeSpan timePosition;

            public TimeSlotEntry(long b, TimeSpan s)
            {
                Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper: New TimeSlotEntry {0} {1}", b, s.TotalSeconds);
                lastByte = b;
                timePosition = s;
            }
        }

#pragma warning restore 162




        /// <summary>
        /// MinValue and -1 act as "not yet" markers. waitPlaybackResumeEvent starts signaled so
        /// PerformRenderWait does not block before the first Pause.
        /// </summary>
        public PlaybackTimeKeeper()
        {
            opLock = new object();
            streamInputPosition = 0;
            rendererStreamBytesRead = 0;
            streamInputCurrentTime = TimeSpan.Zero;
            timeSlots = new List<TimeSlotEntry>();
            rendererLastRenderedPosition = TimeSpan.MinValue;
            streamLastByte = -1;
            // Auto-reset: one Set cancels one wait, and a Set with no wait pending cancels the
            // next PerformRenderWait wait at once.
            waitCancelEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            waitPlaybackResumeEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
            updatedRendererDataPosition = new EventWaitHandle(false, EventResetMode.AutoReset);
           
            enabled = false;
            seekCheckPointWasReceived = false;
            timeAfterSeekCheckPointWasReceived = false;
            currentState = PlaybackTimeKeeperStateEnum.Stopped;
            timerStartTime = DateTime.MinValue;
        }

        public PlaybackTimeKeeperStateEnum State
        {
            get
            {
                return currentState;
            }
        }

        public long StartingBytePosition
        {
            get
            {
                return startingBytePosition;
            }
            set
            {
                startingBytePosition = value;
            }
        }

        /// <summary>
        /// While false, most public methods return immediately; disabling also disposes the
        /// position timer.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                lock (positionTimerSync)
                {
                    if (enabled)
                    {
                        if (positionTimer == null)
                        {
                            positionTimerLastSignal = DateTime.MinValue;
                            virtualizedPosition = TimeSpan.Zero;
                        }
                    }
                    else
                    {
                        if (positionTimer != null)
                        {
                            positionTimer.Dispose();
                            positionTimer = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebases the time base at the current virtualized position so time already played is not
        /// rescaled. Example: at 10 s, a switch to 2x sets the base to 10 s and now, and later
        /// ticks add twice the real time elapsed since then. The line is logged even when the value
        /// is unchanged.
        /// </summary>
        public double Multiplier
        {
            set
            {
                lock (timeSlots)
                {
                    if (multiplier != value)
                    {
                        timerStartTime = DateTime.Now;
                        timerStartTimerPosition = virtualizedPosition;
                        lastRealPosition = timerStartTimerPosition;
                        multiplier = value;
                    }

                    Debug.Log.WriteInfo(1073741824ul, "Speed change {0}, timerStartTime={1}, timerStartTimerPosition={2}", multiplier, timerStartTime, timerStartTimerPosition);
                }
            }
        }

        /// <summary>
        /// From Playing it stops the timer and blocks the render thread at PerformRenderWait. From
        /// Stopped it only clears slot data and counters and stays Stopped. In any other state it
        /// does nothing.
        /// </summary>
        public void Pause()
        {
            if (!Enabled) return;

            lock (opLock)
            {
                if (currentState == PlaybackTimeKeeperStateEnum.Playing)
                {
                    StopPositionTimer();
                    UpdateState(PlaybackTimeKeeperStateEnum.Paused);
                    waitPlaybackResumeEvent.Reset();
                }
                else if (currentState == PlaybackTimeKeeperStateEnum.Stopped)
                {
                    // Restart state

                    lock (timeSlots)
                    {
                        timeSlots.Clear();
                        positionTimerLastSignal = DateTime.MinValue;
                        virtualizedPosition = TimeSpan.Zero;
                        streamInputPosition = 0;
                        rendererStreamBytesRead = 0;
                        streamInputCurrentTime = TimeSpan.Zero;
                        rendererLastRenderedPosition = TimeSpan.MinValue;
                        streamLastByte = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Wakes a PerformRenderWait blocked in WaitAny; that call then returns without updating
        /// the rendered position.
        /// </summary>
        public void CancelWait()
        {
            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.Cancel");
            waitCancelEvent.Set();
        }

        /// <summary>
        /// From Paused it restarts the timer at the current virtualized position and releases the
        /// render thread. From Stopped it only clears counters; ReceivedMediumStart is what starts
        /// playback.
        /// </summary>
        public void Resume()
        {
            if (!Enabled) return;

            lock (opLock)
            {
                Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.Resume from {0}", currentState.ToString());

                if (currentState == PlaybackTimeKeeperStateEnum.Paused)
                {
                    StartPositionTimer();
                    positionTimerLastSignal = DateTime.MinValue;
                    UpdateState(PlaybackTimeKeeperStateEnum.Playing);
                    waitPlaybackResumeEvent.Set();
                }
                else if (currentState == PlaybackTimeKeeperStateEnum.Stopped)
                {
                    // Restart state

                    lock (timeSlots)
                    {
                        timeSlots.Clear();
                        positionTimerLastSignal = DateTime.MinValue;
                        virtualizedPosition = TimeSpan.Zero;
                        streamInputPosition = 0;
                        rendererStreamBytesRead = 0;
                        streamInputCurrentTime = TimeSpan.Zero;
                        rendererLastRenderedPosition = TimeSpan.MinValue;
                        streamLastByte = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Stops from Playing or Seeking; Paused is left as it is, and the resume event is not
        /// touched.
        /// </summary>
        public void Stop()
        {
            if (!Enabled) return;

            lock (opLock)
            {
                if (currentState == PlaybackTimeKeeperStateEnum.Playing || currentState == PlaybackTimeKeeperStateEnum.Seeking)
                {
                    UpdateState(PlaybackTimeKeeperStateEnum.Stopped);
                    StopPositionTimer();
                }
            }
        }

        /// <summary>
        /// During a seek the stream restarts at the target, so the position jumps to
        /// pendingSeekPosition and the checkpoint flag is set. From Stopped it starts playing.
        /// Otherwise it clears only slots and byte counters, and keeps stream time and the
        /// virtualized position.
        /// </summary>
        public void ReceivedMediumStart()
        {
            if (!Enabled) return;

            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.ReceivedMediumStart");

            lock (opLock)
            {
                if (currentState == PlaybackTimeKeeperStateEnum.Seeking)
                {
                    StopPositionTimer();
                    lock (timeSlots)
                    {
                        timeSlots.Clear();
                        positionTimerLastSignal = DateTime.MinValue;
                        virtualizedPosition = pendingSeekPosition;
                        streamInputPosition = 0;
                        rendererStreamBytesRead = 0;
                        streamInputCurrentTime = TimeSpan.Zero;
                        rendererLastRenderedPosition = TimeSpan.MinValue;
                        streamLastByte = -1;
                        seekCheckPointWasReceived = true;
                        timeAfterSeekCheckPointWasReceived = false;
                    }
                    StartPositionTimer();
                }
                else if (currentState == PlaybackTimeKeeperStateEnum.Stopped)
                {
                    StartPositionTimer();
                    UpdateState(PlaybackTimeKeeperStateEnum.Playing);
                }
                else
                {
                    lock (timeSlots)
                    {
                        timeSlots.Clear();                        
                        streamInputPosition = 0;
                        rendererStreamBytesRead = 0;
                        rendererLastRenderedPosition = TimeSpan.MinValue;
                        streamLastByte = -1;
                    }
                }
            }
        }

        /// <summary>
        /// The position is in seconds. Unlike most public methods, Seek runs even when Enabled is
        /// false.
        /// </summary>
        public void Seek(double position)
        {
            lock (opLock)
            {
                Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.Seek");

                if (currentState == PlaybackTimeKeeperStateEnum.Stopped)
                {
                    // Restart state before seek

                    lock (timeSlots)
                    {
                        timeSlots.Clear();
                        positionTimerLastSignal = DateTime.MinValue;
                        virtualizedPosition = TimeSpan.Zero;
                        streamInputPosition = 0;
                        rendererStreamBytesRead = 0;
                        streamInputCurrentTime = TimeSpan.Zero;
                        rendererLastRenderedPosition = TimeSpan.MinValue;
                        streamLastByte = -1;
                        // Set directly rather than through UpdateState, so no StateChanged event
                        // reports this Paused step.
                        currentState = PlaybackTimeKeeperStateEnum.Paused;
                    }
                }

                pendingSeekPosition = TimeSpan.FromSeconds(position);

                if (currentState != PlaybackTimeKeeperStateEnum.Seeking)
                {
                    stateBeforeSeek = currentState;

                    if (stateBeforeSeek == PlaybackTimeKeeperStateEnum.Paused)
                    {
                        // A paused render thread is released so data can flow while seeking;
                        // completion blocks it again.
                        waitPlaybackResumeEvent.Set();
                    }
                }

                lock (timeSlots)
                {
                    // If we're about to request where we already are
                    if (virtualizedPosition == pendingSeekPosition)
                    {
                        seekCheckPointWasReceived = true;
                        timeAfterSeekCheckPointWasReceived = true;
                    }
                    else
                    {
                        seekCheckPointWasReceived = false;
                        timeAfterSeekCheckPointWasReceived = false;
                    }
                }

                UpdateState(PlaybackTimeKeeperStateEnum.Seeking);
                // Interrupts any render wait so data is consumed without pacing while Seeking.
                CancelWait();
                StartPositionTimer();
            }
        }

        /// <summary>
        /// Adds the bytes to the count and files them under the current stream time. Example: empty
        /// slots at time 0, then 100 bytes, gives slot (99, 0); time moves to 2 s, then 50 bytes,
        /// gives a new slot (149, 2 s); another 10 bytes at 2 s extend it to (159, 2 s).
        /// </summary>
        public void QueuedBytes(int numberOfBytes)
        {
            if (!Enabled) return;

            streamInputPosition += numberOfBytes;

            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.QueuedBytes: NumberOfBytes={0}, streamInputPosition={1}, streamInputCurrentTime={2}sec", numberOfBytes, streamInputPosition, streamInputCurrentTime.TotalSeconds);

            lock (timeSlots)
            {
                if (timeSlots.Count > 0 && timeSlots[timeSlots.Count - 1].timePosition == streamInputCurrentTime)
                {
                    TimeSlotEntry t = timeSlots[timeSlots.Count - 1];

                    // Same stream time as the last slot: extend it up to the end of this buffer

                    t.lastByte = streamInputPosition - 1;

                    timeSlots[timeSlots.Count - 1] = t;
                }
                else
                {
                    // Start a new timeslot
                    timeSlots.Add(new TimeSlotEntry(streamInputPosition - 1, streamInputCurrentTime));
                }
            }

            // The same completion rule as ReceivedTick: both checkpoints passed and stream time at
            // or past the target.
            if (currentState == PlaybackTimeKeeperStateEnum.Seeking && seekCheckPointWasReceived && timeAfterSeekCheckPointWasReceived && streamInputCurrentTime >= pendingSeekPosition)
            {
                Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTime: Seek to {0}sec is completed.", pendingSeekPosition.TotalSeconds);
                virtualizedPosition = pendingSeekPosition;
                // Gives the renderer up to one second to consume every byte queued so far before
                // position and completion are reported.
                WaitForRendererToConsumeData(streamInputPosition, TimeSpan.FromSeconds(1));
                NotifyPositionChanged(rendererLastRenderedPosition, virtualizedPosition);

                // A seek started while paused ends paused: the render thread is blocked again and
                // the timer stopped.
                if (stateBeforeSeek == PlaybackTimeKeeperStateEnum.Paused)
                {
                    waitPlaybackResumeEvent.Reset();
                    StopPositionTimer();
                }

                // Rebases the time base at the target so the timer and render waits count from the
                // seek point.
                lock (timeSlots)
                {
                    timerStartTime = DateTime.Now;
                    timerStartTimerPosition = virtualizedPosition;
                    lastRealPosition = timerStartTimerPosition;
                }

                UpdateState(stateBeforeSeek);
                NotifySeekComplete();
            }
        }

        /// <summary>
        /// An absolute stream time in milliseconds, replacing the current time; later QueuedBytes
        /// calls file bytes under it.
        /// </summary>
        public void ReceivedTime(uint milliseconds)
        {
            if (!Enabled) return;
            streamInputCurrentTime = TimeSpan.FromMilliseconds(milliseconds);
            
            Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTime: Got: {0}ms, streamInputCurrentTime: {1}sec", milliseconds, streamInputCurrentTime.TotalSeconds);


            if (currentState == PlaybackTimeKeeperStateEnum.Seeking && seekCheckPointWasReceived)
            {
                // The first time after a checkpoint decides if it is usable. Example: target 60 s;
                // a time of 55 s validates it and a later 60 s completes the seek; a time of 70 s
                // drops it, and the seek waits for another ReceivedMediumStart.
                if (!timeAfterSeekCheckPointWasReceived)
                {
                    if (streamInputCurrentTime <= pendingSeekPosition)
                    {
                        Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTime: Got time before seeking point.");
                        timeAfterSeekCheckPointWasReceived = true;
                    }
                    else
                    {
                        Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTime: Got time after seeking point. Resetting seekCheckPointWasReceived.");
                        // We got a time later than seek point, mark this point invalid
                        seekCheckPointWasReceived = false;
                    }
                }

                if (timeAfterSeekCheckPointWasReceived && streamInputCurrentTime >= pendingSeekPosition)
                {
                    Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTime: Seek to {0}sec is completed.", pendingSeekPosition.TotalSeconds);
                    virtualizedPosition = pendingSeekPosition;
                    WaitForRendererToConsumeData(streamInputPosition, TimeSpan.FromSeconds(1));
                    // The event receives the rendered position from before the update below.
                    NotifyPositionChanged(rendererLastRenderedPosition, virtualizedPosition);
                    Debug.Log.WriteDebug("PlaybackTimeKeeper.ReceivedTime: rendererLastRenderedPosition={0}", rendererLastRenderedPosition);

                    rendererLastRenderedPosition = streamInputCurrentTime;

                    if (stateBeforeSeek == PlaybackTimeKeeperStateEnum.Paused)
                    {
                        waitPlaybackResumeEvent.Reset();
                        StopPositionTimer();
                    }

                    UpdateState(stateBeforeSeek);
                    NotifySeekComplete();
                }
            }
        }

        /// <summary>
        /// Advances stream time by a relative step in hundredths of a second, so 25 adds 250 ms.
        /// </summary>
        public void ReceivedTick(uint hundredths)
        {
            if (!Enabled) return;

            streamInputCurrentTime = streamInputCurrentTime.Add(TimeSpan.FromMilliseconds(hundredths * 10));

            Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTick: Got: {0}ms, streamInputCurrentTime: {1}sec", hundredths * 10, streamInputCurrentTime.TotalSeconds);
            if (currentState == PlaybackTimeKeeperStateEnum.Seeking && seekCheckPointWasReceived && timeAfterSeekCheckPointWasReceived && streamInputCurrentTime >= pendingSeekPosition)
            {
                Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.ReceivedTick: Seek to {0}sec is completed.", pendingSeekPosition.TotalSeconds);
                virtualizedPosition = pendingSeekPosition;
                rendererLastRenderedPosition = streamInputCurrentTime;
                WaitForRendererToConsumeData(streamInputPosition, TimeSpan.FromSeconds(1));
                Debug.Log.WriteDebug("PlaybackTimeKeeper.ReceivedTick: rendererLastRenderedPosition={0}", rendererLastRenderedPosition);

                NotifyPositionChanged(rendererLastRenderedPosition, virtualizedPosition);

                if (stateBeforeSeek == PlaybackTimeKeeperStateEnum.Paused)
                {
                    waitPlaybackResumeEvent.Reset();
                    StopPositionTimer();
                }

                lock (timeSlots)
                {
                    timerStartTime = DateTime.Now; 
                    timerStartTimerPosition = virtualizedPosition;
                    lastRealPosition = timerStartTimerPosition;
                }

                UpdateState(stateBeforeSeek);
                NotifySeekComplete();
            }
        }

        /// <summary>
        /// Only the first nonzero length is kept, because later calls change the value only while
        /// it is still Zero.
        /// </summary>
        public void ReceivedSessionLength(uint sessionLength)
        {
            if (!Enabled) return;

            // Once set be conservative

            if (endingTimePosition == TimeSpan.Zero)
            {
                endingTimePosition = TimeSpan.FromMilliseconds(sessionLength);
            }

            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.ReceivedSessionLength: endingTimePosition={0}", endingTimePosition.TotalMilliseconds);
        }
        

        public void ReceiveEndOfSession()
        {
            if (!Enabled) return;
            // Stored as a byte index; the timer treats the session as finished once the renderer
            // has read up to it.
            streamLastByte = streamInputPosition - 1;
            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.ReceiveEndOfSession: streamLastByte={0}", streamLastByte);
        }

        public void RendererPlaybackStarted()
        {
            if (!Enabled) return;
        }

        /// <summary>
        /// The position is absolute in the stream. Example: StartingBytePosition 1000 and a report
        /// of 1500 give 500 bytes read.
        /// </summary>
        public void UpdateRendererDataPosition(long position)
        {
            if (!Enabled) return;

            rendererStreamBytesRead = position - StartingBytePosition;
            updatedRendererDataPosition.Set();
        }

        private void WaitForRendererToConsumeData(long passedBytes, TimeSpan timeout)
        {
            // rendererStreamBytesRead is not a position
            // it is number of bytes we know that were rendered

            Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.WaitForRendererToConsumeData: Waiting for {0}bytes to render, timeout: {1}sec", passedBytes, timeout.TotalSeconds);

            // A count of 0 or a renderer already at or past it returns at once. Otherwise each
            // signal re-checks the count until it is reached or the timeout has passed since the
            // start. The timeout is checked only between waits, so the total can exceed it by up
            // to one more wait.
            if (passedBytes == 0 || rendererStreamBytesRead >= passedBytes)
            {
                Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.WaitForRendererToConsumeData: Done waiting (nothing to wait for)");
                
                return;
            }
            else
            {
                DateTime st = DateTime.Now;

                do
                { 
                    updatedRendererDataPosition.WaitOne(timeout);
                } while (rendererStreamBytesRead < passedBytes && (DateTime.Now - st) < timeout); 
            }

            Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.WaitForRendererToConsumeData: Done waiting");
        }

        /// <summary>
        /// Runs on the render thread before each render: it blocks while paused, then sleeps until
        /// the next unconsumed slot is due in real time.
        /// </summary>
        public void PerformRenderWait()
        {
            if (!Enabled) return;
            waitPlaybackResumeEvent.WaitOne();

            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait");

            TimeSlotEntry ts = new TimeSlotEntry(0, TimeSpan.MinValue);

            TimeSpan realTimeSinceStart = TimeSpan.MinValue;
            TimeSpan realTimePosition = TimeSpan.MinValue;
            TimeSpan timeToEndPosition = TimeSpan.MinValue;
            TimeSpan waitTime = TimeSpan.MinValue;

            lock (timeSlots)
            {
                realTimeSinceStart = DateTime.Now - timerStartTime;
                realTimePosition = realTimeSinceStart + timerStartTimerPosition;
                timeToEndPosition = endingTimePosition - realTimePosition;

                // Slots whose last byte the renderer has reached are dropped, and the first slot
                // still ahead is the target. Its due time from the base is (slot time - base
                // position) / multiplier. Example: base 10 s, slot 16 s, 2x: due 3 s after the
                // base.
                while (timeSlots.Count > 0)
                {
                    Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: Checking time slot: lastByte={0} timePosition={1} virtualizedPosition={2} rendererStreamBytesRead={3} streamLastByte={4}",
                        timeSlots[0].lastByte, timeSlots[0].timePosition.TotalSeconds, virtualizedPosition.TotalSeconds, rendererStreamBytesRead, streamLastByte);

                    if (rendererStreamBytesRead < timeSlots[0].lastByte)
                    {
                        ts = timeSlots[0];
                        waitTime = TimeSpan.FromMilliseconds(((ts.timePosition.TotalMilliseconds - timerStartTimerPosition.TotalMilliseconds) / multiplier));
                        break;
                    }
                    else
                    {
                        timeSlots.RemoveAt(0);
                    }
                }
            }

            // With no slot ahead, ts keeps its MinValue marker and the method returns without
            // waiting.
            if (ts.timePosition != TimeSpan.MinValue)
            {
                int waitReason = -1;

                // The time left until the slot is due. Before any timer start timerStartTime is
                // DateTime.MinValue, so this comes out negative and no wait happens.
                TimeSpan tts = waitTime - realTimeSinceStart;

                // Waits of 100 ms or less are skipped, and no wait happens while Seeking;
                // waitReason stays -1 when no wait was made.
                if (currentState != PlaybackTimeKeeperStateEnum.Seeking && tts.TotalMilliseconds > 100)
                {
                    Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: waiting before rendering lastByte={0} timePosition={1} realTimePosition={2} timeToEnd={3} waitTime={4}", ts.lastByte, ts.timePosition, realTimePosition, timeToEndPosition, tts);

                    waitReason = WaitHandle.WaitAny(new WaitHandle[] { waitCancelEvent },
                            (int)tts.TotalMilliseconds);
                }
                else
                {
                    Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: not waiting lastByte={0} timePosition={1} difference={2}", ts.lastByte, ts.timePosition, tts);
                }

                // Index 0 means CancelWait woke the wait; a timeout returns WaitHandle.WaitTimeout
                // and rendering goes on.
                if (waitReason == 0)
                {
                    Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: Wait was canceled");
                    return;
                }

                Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: waiting done");

                // While seeking the rendered position is left alone; seek completion sets it
                // instead.
                if (currentState != PlaybackTimeKeeperStateEnum.Seeking)
                {
                    rendererLastRenderedPosition = ts.timePosition;
                }

                Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.PerformRenderWait: rendererLastRenderedPosition={0}", rendererLastRenderedPosition);
            }
        }

        private void NotifyPositionChanged(TimeSpan position, TimeSpan virt)
        {
            // Copying the delegate first keeps a handler removed between the check and the call
            // from causing a null call; handlers run on the caller's thread, often the timer
            // thread.
            EventHandler<PlaybackTimeKeeperPositionChangedEventArgs> positionChanged = this.PositionChanged;

            if (positionChanged != null)
            {
                Debug.Log.WriteInfo(1073741824ul, "NotifyPositionChanged {0}", virt.TotalSeconds);
                positionChanged(this, new PlaybackTimeKeeperPositionChangedEventArgs(position, virt));
            }
        }

        private void NotifyStateChanged(PlaybackTimeKeeperStateEnum state)
        {
            EventHandler<PlaybackTimeKeeperStateChangeEventArgs> stateChanged = this.StateChanged;
            if (stateChanged != null)
            {
                stateChanged(this, new PlaybackTimeKeeperStateChangeEventArgs(state));
            }
        }

        private void NotifyEndOfSession()
        {
            EventHandler endOfSession = this.EndOfSession;
            if (endOfSession != null)
            {
                endOfSession(this, null);
            }
        }

        private void NotifySeekComplete()
        {
            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.NotifySeekComplete");

            EventHandler seekComplete = this.SeekComplete;
            if (seekComplete != null)
            {
                seekComplete(this, null);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms after a 50 ms delay.
        /// </summary>
        private void OnPositionTimerElapsed(object sender)
        {
            // Prevent entering twice - if there is anything in event handlers it may need longer...

            if (!Monitor.TryEnter(positionTimerSync)) return;

            bool doStop = false;
            bool endOfStream = false;

            try
            {
                TimeSpan realTimeSinceStart;

                lock (timeSlots)
                {
                    realTimeSinceStart = DateTime.Now - timerStartTime + timerStartTimerPosition;

                    // The advance since the last tick, scaled by speed: (real position -
                    // lastRealPosition) × multiplier. Example: ticks 100 ms apart at 2x give 200
                    // ms.
                    TimeSpan pos = TimeSpan.FromMilliseconds(realTimeSinceStart.TotalMilliseconds * multiplier - lastRealPosition.TotalMilliseconds * multiplier);

                    TimeSpan vrtlzdpos;

                    bool foundSlot = false;

                    // Finds the first slot the renderer has not passed and caps the advance at the
                    // following slot's time, or at that slot's own time if it is the last.
                    // Example: position 10.0 s, advance 0.2 s, next slot 10.1 s gives 10.1 s.
                    for (int i = 0; i < timeSlots.Count; i++)
                    {
                        if (rendererStreamBytesRead <= timeSlots[i].lastByte)
                        {
                            TimeSlotEntry candidateTS;

                            if (timeSlots.Count > (i + 1))
                            {
                                candidateTS = timeSlots[i + 1];
                                vrtlzdpos = TimeSpan.FromMilliseconds(Math.Min(candidateTS.timePosition.TotalMilliseconds, (virtualizedPosition + pos).TotalMilliseconds));
                            }
                            else
                            {
                                candidateTS = timeSlots[i];

                                vrtlzdpos = TimeSpan.FromMilliseconds(Math.Min(candidateTS.timePosition.TotalMilliseconds, (virtualizedPosition + pos).TotalMilliseconds));
                            }

                            this.virtualizedPosition = TimeSpan.FromMilliseconds(Math.Max(this.virtualizedPosition.TotalMilliseconds, vrtlzdpos.TotalMilliseconds));

                            Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.Elapsed: Found slot position={0} multiplier={1}", virtualizedPosition, multiplier);

                            foundSlot = true;

                            break;
                        }
                    }

                    // With no pending slot the position advances freely with real time.
                    if (!foundSlot)
                    {
                        Debug.Log.WriteInfo(1073741824ul, "PlaybackTimeKeeper.Elapsed: No slots, using real position={0} lastRealPosition={1} multiplier={2}", realTimeSinceStart, lastRealPosition, multiplier);
                        this.virtualizedPosition += pos;
                    }
                }

                NotifyPositionChanged(TimeSpan.Zero, this.virtualizedPosition);
                lastRealPosition = realTimeSinceStart;

                long endOfStreamPos = streamLastByte;

                // The end is reached only once the end-of-session byte is known, the renderer has
                // read it, and the position has reached the session length.
                if (endOfStreamPos > 0 && rendererStreamBytesRead >= endOfStreamPos)
                {
                    if (virtualizedPosition >= endingTimePosition)
                    {
                        Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.Elapsed: PlaybackTimeKeeper.Elapsed: At end of session");

                        if (currentState == PlaybackTimeKeeperStateEnum.Seeking)
                        {
                            virtualizedPosition = this.pendingSeekPosition;
                            NotifyPositionChanged(rendererLastRenderedPosition, virtualizedPosition);
                            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.ReceiveEndOfSession: At end of session");
                            NotifySeekComplete();
                        }

                        doStop = true;
                        endOfStream = true;
                    }
                }
                else if (endOfStreamPos == -1 && streamInputPosition == 0 && virtualizedPosition >= endingTimePosition)
                {
                    // Entirely empty autosessions - in this case virtualizedPosition turns to be 
                    // ending time anyway, so terminate autosession this way ...

                    Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.Elapsed: PlaybackTimeKeeper.Elapsed: At end of session");

                    if (currentState == PlaybackTimeKeeperStateEnum.Seeking)
                    {
                        virtualizedPosition = this.pendingSeekPosition;
                        NotifyPositionChanged(rendererLastRenderedPosition, virtualizedPosition);

                        Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.ReceiveEndOfSession: At end of session");
                        NotifySeekComplete();
                    }

                    doStop = true;
                    endOfStream = true;
                }
            }
            catch (Exception e)
            {
                Debug.Log.WriteError(1073741824ul, "PlaybackTimeKeeper.Elapsed: Exception: {0}", e.InnerException != null ? e.InnerException.Message : e.Message);
                doStop = true;
            }
            finally
            {
                Monitor.Exit(positionTimerSync);
            }


            // Stop is called after positionTimerSync is released. Stop takes opLock and then
            // positionTimerSync, as Pause does, so calling it while holding positionTimerSync
            // would take the locks in the opposite order.
            try
            {
                if (doStop)
                {
                    Stop();

                    if (endOfStream)
                    {
                        NotifyEndOfSession();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log.WriteError(1073741824ul, "PlaybackTimeKeeper.Elapsed: Exception when stopping: {0}", e.InnerException != null ? e.InnerException.Message : e.Message);
            }
        }

        /// <summary>
        /// The time base is set before the timer is created so the first tick measures from now;
        /// any existing timer is disposed first.
        /// </summary>
        private void StartPositionTimer()
        {
            lock (timeSlots)
            {
                timerStartTime = DateTime.Now;
                timerStartTimerPosition = virtualizedPosition;
                lastRealPosition = timerStartTimerPosition;
            }

            Debug.Log.WriteDebug(1073741824ul, "StartPositionTimer: start={0} position={1}", timerStartTime, timerStartTimerPosition);

            lock (positionTimerSync)
            {
                if (positionTimer != null)
                {
                    positionTimer.Dispose();
                    positionTimer = null;
                }
                 
                positionTimer = new Timer(OnPositionTimerElapsed, null, 50, 100);
            }
        }

        private void StopPositionTimer()
        {
            lock (positionTimerSync)
            {
                if (positionTimer != null)
                {
                    positionTimer.Dispose();
                    positionTimer = null;
                }
            }
        }

        /// <summary>
        /// StateChanged is raised only when the state really changes, unless force is set.
        /// </summary>
        private void UpdateState(PlaybackTimeKeeperStateEnum state, bool force = false)
        {
            Debug.Log.WriteDebug(1073741824ul, "PlaybackTimeKeeper.UpdatePlaybackState: {0}", state.ToString());

            if (force || currentState != state)
            {
                currentState = state;
                NotifyStateChanged(state);
            }
        }
    }
}

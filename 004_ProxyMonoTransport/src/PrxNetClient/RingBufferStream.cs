/*
 * Provides a fixed-size circular byte buffer exposed as a non-seekable Stream, so that one side
 * writes bytes and another reads them, with blocking sync and awaitable async forms. Writes first
 * pass a SendRateControl pacing check, then copy as much as fits and wait for a read to free
 * space; reads wait until data arrives, the read timeout expires or cancellation is signalled. All
 * ring state is guarded by thisLock, and each condition is kept both as a WaitHandle for the sync
 * paths and as an AsyncManualResetEvent for the async paths. CancelCurrentOperations wakes every
 * waiter until ResetCancel clears it.
 */
using Nito.AsyncEx;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
public class RingBufferStream : Stream
{
	/// <summary>
	/// The empty-buffer events start signalled because the ring starts empty, so a Flush before any
	/// write returns at once.
	/// </summary>
	public RingBufferStream(int capacity = 4096)
	{
		Log.WriteInfo(512UL, "RingBufferStream Created with capacity: {0}", new object[] { capacity });
		this.ringCapacity = capacity;
		this.ring = new byte[this.ringCapacity];
		this.currentSize = 0;
		this.rpos = 0;
		this.wpos = 0;
		this.streamReadPosition = 0L;
		this.readTimeout = -1;
		this.dataWrittenEventAsync = new AsyncManualResetEvent(false);
		this.dataReadEventAsync = new AsyncManualResetEvent(false);
		this.bufferIsEmptyEventAsync = new AsyncManualResetEvent(true);
		this.cancellationEventAsync = new AsyncManualResetEvent(false);
		this.dataWrittenEvent = new AutoResetEvent(false);
		this.dataReadEvent = new AutoResetEvent(false);
		this.bufferIsEmptyEvent = new ManualResetEvent(true);
		this.cancellationEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
	}

	public override bool CanRead
	{
		get
		{
			return true;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Waits with no time limit until readers drain the ring or cancellation is signalled; WaitAny
	/// returns 1 only for the cancellation handle.
	/// </summary>
	public override void Flush()
	{
		if (WaitHandle.WaitAny(new WaitHandle[] { this.bufferIsEmptyEvent, this.cancellationEvent }) == 1)
		{
			Log.WriteInfo(512UL, "Flush cancelled ( currentSize={0} )", new object[] { this.currentSize });
			return;
		}
		// A write that lands after the empty signal leaves data in the ring; Flush only logs it
		// and does not wait again.
		if (this.currentSize != 0)
		{
			Log.WriteDebug(2048UL, "Flush finished ( currentSize={0} )", new object[] { this.currentSize });
		}
	}

	/// <summary>
	/// The timeout is in milliseconds, with -1 meaning infinite; on timeout this returns without
	/// telling the caller.
	/// </summary>
	public void Flush(int timeout)
	{
		int signalled = WaitHandle.WaitAny(new WaitHandle[] { this.bufferIsEmptyEvent, this.cancellationEvent }, timeout);
		if (signalled == 1)
		{
			Log.WriteInfo(512UL, "Flush cancelled ( currentSize={0} )", new object[] { this.currentSize });
			return;
		}
		if (signalled == WaitHandle.WaitTimeout)
		{
			Log.WriteInfo(512UL, "Flush timed out ( currentSize={0} )", new object[] { this.currentSize });
			return;
		}
		if (this.currentSize != 0)
		{
			Log.WriteDebug(2048UL, "Flush finished ( currentSize={0} )", new object[] { this.currentSize });
		}
	}

	public override async Task FlushAsync(CancellationToken cancellationToken = default)
	{
		Task bufferEmpty = TaskExtensions.Attach(this.bufferIsEmptyEventAsync.WaitAsync(), cancellationToken);
		Task first = await Task.WhenAny(new Task[]
		{
			bufferEmpty,
			this.cancellationEventAsync.WaitAsync()
		});
		if (bufferEmpty == first)
		{
			// Throws when it was the caller's token, not an empty buffer, that ended the wait.
			await bufferEmpty;
			this.Log.WriteDebug(512UL, "FlushAsync finished ( currentSize={0} )", new object[] { this.currentSize });
		}
		else
		{
			this.Log.WriteInfo(512UL, "FlushAsync cancelled ( currentSize={0} )", new object[] { this.currentSize });
		}
	}

	public override long Length
	{
		get
		{
			long result;
			lock (this.thisLock)
			{
				result = this.currentSize;
			}
			return result;
		}
	}

	public override long Position
	{
		get
		{
			long result;
			lock (this.thisLock)
			{
				result = this.streamReadPosition;
			}
			return result;
		}
		set
		{
			throw new NotImplementedException();
		}
	}

	public override int ReadTimeout
	{
		get
		{
			int result;
			lock (this.thisLock)
			{
				result = this.readTimeout;
			}
			return result;
		}
		set
		{
			lock (this.thisLock)
			{
				this.readTimeout = value;
			}
		}
	}

	/// <summary>
	/// Blocks until at least one byte is available, then returns up to count bytes. It returns 0 on
	/// cancellation and throws TimeoutException when a single wait exceeds ReadTimeout; each pass
	/// through the loop restarts that wait.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (count == 0)
		{
			return 0;
		}
		int readTimeout = this.ReadTimeout;
		Monitor.Enter(this.thisLock);
		while (this.currentSize == 0)
		{
			// The lock is released while waiting so that writers can enter and add data, and
			// currentSize is checked again after each wake-up.
			Monitor.Exit(this.thisLock);
			int signalled = WaitHandle.WaitAny(new WaitHandle[]
			{
				this.dataWrittenEvent,
				this.cancellationEvent
			}, readTimeout);
			if (signalled == WaitHandle.WaitTimeout)
			{
				Log.WriteDebug(512UL, "RingBuffer stream reading timeout.", new object[0]);
				throw new TimeoutException("RingBuffer stream reading timeout.");
			}
			if (signalled == 1)
			{
				Log.WriteInfo(512UL, "Read cancelled ( currentSize={0} )", new object[] { this.currentSize });
				return 0;
			}
			Monitor.Enter(this.thisLock);
		}
		int result = this.ReadInternal(buffer, offset, count);
		Monitor.Exit(this.thisLock);
		return result;
	}

	/// <summary>
	/// The lock is released before each await and taken again afterwards, because Monitor ownership
	/// belongs to a thread and the continuation may run on a different one.
	/// </summary>
	public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default)
	{
		int bytesRead;
		if (count == 0)
		{
			bytesRead = 0;
		}
		else
		{
			int timeout = this.ReadTimeout;
			Monitor.Enter(this.thisLock);
			while (this.currentSize == 0)
			{
				Monitor.Exit(this.thisLock);
				try
				{
					Task dataWritten = TaskExtensions.Attach(this.dataWrittenEventAsync.WaitAsync().TimeoutAfter(TimeSpan.FromMilliseconds(timeout)), cancellationToken);
					Task cancelled = this.cancellationEventAsync.WaitAsync();
					Task first = await Task.WhenAny(new Task[]
					{
						dataWritten,
						cancelled
					});
					if (cancelled == first)
					{
						this.Log.WriteInfo(512UL, "Read cancelled ( currentSize={0} )", new object[] { this.currentSize });
						this.dataWrittenEventAsync.Set();
						return 0;
					}
					await dataWritten;
				}
				catch (TimeoutException)
				{
					this.Log.WriteDebug(512UL, "RingBuffer stream reading timeout.", new object[0]);
					throw new TimeoutException("RingBuffer stream reading timeout.");
				}
				finally
				{
					// Both data-written events are cleared after every wait; otherwise the
					// manual-reset async event would stay set and the next loop pass would finish
					// at once even though the ring is still empty.
					this.dataWrittenEvent.Reset();
					this.dataWrittenEventAsync.Reset();
				}
				Monitor.Enter(this.thisLock);
			}
			bytesRead = this.ReadInternal(buffer, offset, count);
			Monitor.Exit(this.thisLock);
		}
		return bytesRead;
	}

	/// <summary>
	/// Blocks until every byte is copied or cancellation is signalled; on cancellation it returns
	/// with only part of the data written and throws nothing. It waits for a reader only when a
	/// pass copies nothing, which happens only when the ring is full. Example with capacity 4096,
	/// wpos 4000 and currentSize 100, writing 300 bytes: the first pass copies min(96, 3996) = 96
	/// and wraps wpos to 0, and the second copies the remaining 204.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		if (!this.sendRateControl.WaitToSendNextChunk(count, this.cancellationEvent))
		{
			Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { count });
			return;
		}
		int written = 0;
		int bytesLeft = count;
		bool lockTaken = false;
		try
		{
			do
			{
				// lockTaken lets the finally block release the lock only when an exception is
				// thrown while it is held.
				Monitor.Enter(this.thisLock, ref lockTaken);
				int copied = this.WriteInternal(buffer, offset + written, count - written);
				written += copied;
				bytesLeft -= copied;
				Monitor.Exit(this.thisLock);
				lockTaken = false;
				if (copied == 0 && bytesLeft > 0 && WaitHandle.WaitAny(new WaitHandle[]
				{
					this.dataReadEvent,
					this.cancellationEvent
				}) == 1)
				{
					Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { bytesLeft });
					return;
				}
			}
			while (bytesLeft > 0);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(this.thisLock);
			}
		}
	}

	/// <summary>
	/// Same copy-and-wait loop as Write, with async waits; cancellation of the caller's token
	/// surfaces as an exception, while the stream's own cancellation just returns.
	/// </summary>
	public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default)
	{
		if (!await this.sendRateControl.WaitToSendNextChunkAsync(count, this.cancellationEventAsync, cancellationToken))
		{
			this.Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { count });
			return;
		}
		int written = 0;
		int bytesLeft = count;
		bool lockTaken = false;
		try
		{
			do
			{
				Monitor.Enter(this.thisLock, ref lockTaken);
				int copied = this.WriteInternal(buffer, offset + written, count - written);
				written += copied;
				bytesLeft -= copied;
				Monitor.Exit(this.thisLock);
				lockTaken = false;
				if (copied == 0 && bytesLeft > 0)
				{
					try
					{
						Task dataRead = TaskExtensions.Attach(this.dataReadEventAsync.WaitAsync(), cancellationToken);
						Task cancelled = this.cancellationEventAsync.WaitAsync();
						Task first = await Task.WhenAny(new Task[]
						{
							dataRead,
							cancelled
						});
						if (cancelled == first)
						{
							this.Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { bytesLeft });
							return;
						}
						// Rethrows the cancellation of the caller's token, as ReadAsync does.
						await dataRead;
					}
					finally
					{
						// Cleared for the same reason as in ReadAsync: a manual-reset event left
						// set would let the next pass skip the wait while the ring is still full.
						this.dataReadEvent.Reset();
						this.dataReadEventAsync.Reset();
					}
				}
			}
			while (bytesLeft > 0);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(this.thisLock);
			}
		}
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotImplementedException();
	}

	public override void SetLength(long value)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// The caller holds thisLock and has seen currentSize &gt; 0. Copies in at most two segments:
	/// from rpos to the end of the ring, then from index 0. Example with capacity 8, rpos 6,
	/// currentSize 4 and count 10: count becomes 4, two bytes come from the tail, rpos wraps to 0,
	/// and two more are copied, leaving rpos at 2.
	/// </summary>
	private int ReadInternal(byte[] buffer, int offset, int count)
	{
		int read = 0;
		count = Math.Min(count, this.currentSize);
		count = Math.Min(count, buffer.Length - offset);
		int tailSpace = this.ringCapacity - this.rpos;
		int tailCount = Math.Min(tailSpace, count);
		Buffer.BlockCopy(this.ring, this.rpos, buffer, offset, tailCount);
		this.rpos += tailCount;
		read = tailCount;
		this.rpos %= this.ringCapacity;
		int wrappedCount = count - tailCount;
		if (wrappedCount > 0)
		{
			this.rpos = 0;
			Buffer.BlockCopy(this.ring, this.rpos, buffer, offset + tailCount, wrappedCount);
			this.rpos += wrappedCount;
			read += wrappedCount;
		}
		// A writer waits only when the ring is full, so space is signalled only when this read
		// started from a full ring.
		if (this.ringCapacity == this.currentSize)
		{
			this.dataReadEvent.Set();
			this.dataReadEventAsync.Set();
		}
		this.currentSize -= read;
		// Signals Flush and FlushAsync waiters once the ring is drained.
		if (this.currentSize == 0)
		{
			this.bufferIsEmptyEvent.Set();
			this.bufferIsEmptyEventAsync.Set();
		}
		this.streamReadPosition += read;
		return read;
	}

	/// <summary>
	/// The caller holds thisLock. Copies no further than the end of the array, so data that wraps
	/// past the end takes a second call; returns 0 when the ring is full.
	/// </summary>
	private int WriteInternal(byte[] buffer, int offset, int count)
	{
		int copied = count;
		copied = Math.Min(this.ringCapacity - this.wpos, copied);
		copied = Math.Min(this.ringCapacity - this.currentSize, copied);
		if (copied > 0)
		{
			Buffer.BlockCopy(buffer, offset, this.ring, this.wpos, copied);
			this.currentSize += copied;
			this.wpos = (this.wpos + copied) % this.ringCapacity;
			offset += copied;
			this.dataWrittenEvent.Set();
			this.dataWrittenEventAsync.Set();
			// The ring now holds data, so flushes started after this point wait again.
			this.bufferIsEmptyEvent.Reset();
			this.bufferIsEmptyEventAsync.Reset();
		}
		return copied;
	}

	/// <summary>
	/// The cancellation events are manual-reset, so every later Read, Write and Flush also returns
	/// at once until ResetCancel is called.
	/// </summary>
	public void CancelCurrentOperations()
	{
		lock (this.thisLock)
		{
			Log.WriteInfo(512UL, "CancelCurrentOperations called", new object[0]);
			this.cancellationEvent.Set();
			this.cancellationEventAsync.Set();
		}
	}

	public void ResetCancel()
	{
		lock (this.thisLock)
		{
			Log.WriteInfo(512UL, "ResetCancel called", new object[0]);
			this.cancellationEvent.Reset();
			this.cancellationEventAsync.Reset();
		}
	}

	/// <summary>
	/// Created on first use.
	/// </summary>
	private InstanceLogger Log
	{
		get
		{
			if (this.instanceLogger == null)
			{
				this.instanceLogger = new InstanceLogger(Debug.Log, this);
			}
			return this.instanceLogger;
		}
	}

	/// <summary>
	/// Invariants kept under thisLock: 0 &lt;= currentSize &lt;= ringCapacity, rpos and wpos stay
	/// in [0, ringCapacity), and wpos equals (rpos + currentSize) % ringCapacity.
	/// </summary>
	private int ringCapacity;

	private byte[] ring;

	private int currentSize;

	private int rpos;

	private int wpos;

	/// <summary>
	/// Total number of bytes read since creation, reported as Position.
	/// </summary>
	private long streamReadPosition;

	private int readTimeout = -1;

	private AsyncManualResetEvent dataWrittenEventAsync;

	private AsyncManualResetEvent dataReadEventAsync;

	private AsyncManualResetEvent bufferIsEmptyEventAsync;

	private AsyncManualResetEvent cancellationEventAsync;

	/// <summary>
	/// Auto-reset, so each Set releases only one sync waiter, and a signal that nobody has consumed
	/// may wake a later wait early.
	/// </summary>
	private AutoResetEvent dataWrittenEvent;

	private AutoResetEvent dataReadEvent;

	private ManualResetEvent bufferIsEmptyEvent;

	private EventWaitHandle cancellationEvent;

	private object thisLock = new object();

	private SendRateControl sendRateControl = new SendRateControl();

	private InstanceLogger instanceLogger;
}
}

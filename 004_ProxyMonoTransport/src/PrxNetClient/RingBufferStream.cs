using Nito.AsyncEx;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
/// <summary>
/// Circular byte buffer shared by one writer and one reader; the lock guards ring, positions and
/// size, while the events wake waiters outside the lock.
/// </summary>
public class RingBufferStream : Stream
{
	/// <summary>
	/// Capacity is fixed at construction; the ring never grows, so a writer blocks when currentSize
	/// reaches it.
	/// </summary>
	public RingBufferStream(int b = 4096)
	{
		Log.WriteInfo(512UL, "RingBufferStream Created with capacity: {0}", new object[] { b });
		this.ringCapacity = b;
		this.ring = new byte[this.ringCapacity];
		this.currentSize = 0;
		this.rpos = 0;
		this.wpos = 0;
		this.streamReadPosition = 0L;
		this.readTimeout = -1;
		this.dataWrittenEventAsync = new AsyncManualResetEvent(false);
		this.dataReadEventAsync = new AsyncManualResetEvent(false);
		// Starts signalled because an empty buffer needs no flush.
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

	public override void Flush()
	{
		// Index 1 is the cancellation event; WaitAny returns the lowest signalled index, so an
		// empty buffer wins over a simultaneous cancel.
		if (WaitHandle.WaitAny(new WaitHandle[] { this.bufferIsEmptyEvent, this.cancellationEvent }) == 1)
		{
			Log.WriteInfo(512UL, "Flush cancelled ( currentSize={0} )", new object[] { this.currentSize });
			return;
		}
		if (this.currentSize != 0)
		{
			Log.WriteDebug(2048UL, "Flush finished ( currentSize={0} )", new object[] { this.currentSize });
		}
	}

	public void Flush(int timeout)
	{
		int num = WaitHandle.WaitAny(new WaitHandle[] { this.bufferIsEmptyEvent, this.cancellationEvent }, timeout);
		if (num == 1)
		{
			Log.WriteInfo(512UL, "Flush cancelled ( currentSize={0} )", new object[] { this.currentSize });
			return;
		}
		// 258 is WaitHandle.WaitTimeout.
		if (num == 258)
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
		Task task = TaskExtensions.Attach(this.bufferIsEmptyEventAsync.WaitAsync(), cancellationToken);
		Task<Task> task2 = Task.WhenAny(new Task[]
		{
			task,
			this.cancellationEventAsync.WaitAsync()
		});
		Task task3 = await task2;
		if (task == task3)
		{
			// Throws when it was the caller's token, not an empty buffer, that ended the wait.
			await task;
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
				result = (long)this.currentSize;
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

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (count == 0)
		{
			return 0;
		}
		// Timeout is read before taking the lock because the property locks the same object.
		int readTimeout = this.ReadTimeout;
		Monitor.Enter(this.thisLock);
		// Loop because an AutoResetEvent wake may be consumed by another reader, or the data
		// taken, before the lock is retaken.
		while (this.currentSize == 0)
		{
			// The lock must be released while waiting, or the writer could never add data and
			// signal the event.
			Monitor.Exit(this.thisLock);
			int num = WaitHandle.WaitAny(new WaitHandle[]
			{
				this.dataWrittenEvent,
				this.cancellationEvent
			}, readTimeout);
			if (num == 258)
			{
				Log.WriteDebug(512UL, "RingBuffer stream reading timeout.", new object[0]);
				throw new TimeoutException("RingBuffer stream reading timeout.");
			}
			if (num == 1)
			{
				Log.WriteInfo(512UL, "Read cancelled ( currentSize={0} )", new object[] { this.currentSize });
				// A cancelled read returns 0, which callers see as end of stream.
				return 0;
			}
			Monitor.Enter(this.thisLock);
		}
		int result = this.ReadInternal(buffer, offset, count);
		Monitor.Exit(this.thisLock);
		return result;
	}

	public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default)
	{
		int num;
		if (count == 0)
		{
			num = 0;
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
					Task task = TaskExtensions.Attach(this.dataWrittenEventAsync.WaitAsync().TimeoutAfter(TimeSpan.FromMilliseconds((double)timeout)), cancellationToken);
					Task task2 = this.cancellationEventAsync.WaitAsync();
					Task<Task> task3 = Task.WhenAny(new Task[]
					{
						task,
						task2
					});
					Task task4 = await task3;
					if (task2 == task4)
					{
						this.Log.WriteInfo(512UL, "Read cancelled ( currentSize={0} )", new object[] { this.currentSize });
						// Re-signals the written event so other async readers waiting on it also
						// wake.
						this.dataWrittenEventAsync.Set();
						return 0;
					}
					// Rethrows a TimeoutException from TimeoutAfter, turned into the stream's own
					// timeout below.
					await task;
				}
				catch (TimeoutException)
				{
					this.Log.WriteDebug(512UL, "RingBuffer stream reading timeout.", new object[0]);
					throw new TimeoutException("RingBuffer stream reading timeout.");
				}
				finally
				{
					// The async events are manual reset, so they are cleared here before the next
					// wait; otherwise the loop would spin.
					this.dataWrittenEvent.Reset();
					this.dataWrittenEventAsync.Reset();
				}
				Monitor.Enter(this.thisLock);
			}
			num = this.ReadInternal(buffer, offset, count);
			Monitor.Exit(this.thisLock);
		}
		return num;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Rate limiting happens once per call for the whole count, before any bytes are copied.
		if (!this.sendRateControl.WaitToSendNextChunk(count, this.cancellationEvent))
		{
			Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { count });
			return;
		}
		int num = 0;
		int num2 = count;
		bool lockTaken = false;
		try
		{
			do
			{
				// lockTaken lets the finally release the lock only if an exception leaves it held.
				Monitor.Enter(this.thisLock, ref lockTaken);
				int num4 = this.WriteInternal(buffer, offset + num, count - num);
				num += num4;
				num2 -= num4;
				Monitor.Exit(this.thisLock);
				lockTaken = false;
				// Waits only when nothing fit; dataReadEvent is set only when a read frees space
				// in a full ring.
				if (num4 == 0 && num2 > 0 && WaitHandle.WaitAny(new WaitHandle[]
				{
					this.dataReadEvent,
					this.cancellationEvent
				}) == 1)
				{
					Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { num2 });
					return;
				}
			}
			while (num2 > 0);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(this.thisLock);
			}
		}
	}

	public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default)
	{
		if (!await this.sendRateControl.WaitToSendNextChunkAsync(count, this.cancellationEventAsync, cancellationToken))
		{
			this.Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { count });
			return;
		}
		int num = 0;
		int num2 = count;
		bool lockTaken = false;
		try
		{
			do
			{
				Monitor.Enter(this.thisLock, ref lockTaken);
				// Same copy loop as Write; WriteInternal stops at the ring end, so a wrapped write
				// takes two passes.
				int num4 = this.WriteInternal(buffer, offset + num, count - num);
				num += num4;
				num2 -= num4;
				Monitor.Exit(this.thisLock);
				lockTaken = false;
				if (num4 == 0 && num2 > 0)
				{
					try
					{
						Task task = TaskExtensions.Attach(this.dataReadEventAsync.WaitAsync(), cancellationToken);
						Task task2 = this.cancellationEventAsync.WaitAsync();
						Task<Task> task3 = Task.WhenAny(new Task[]
						{
							task,
							task2
						});
						Task task4 = await task3;
						if (task2 == task4)
						{
							this.Log.WriteInfo(512UL, "Write cancelled ( bytesLeft={0} )", new object[] { num2 });
							return;
						}
						// Rethrows the cancellation of the caller's token, as ReadAsync does.
						await task;
					}
					finally
					{
						this.dataReadEvent.Reset();
						this.dataReadEventAsync.Reset();
					}
				}
			}
			while (num2 > 0);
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

	private int ReadInternal(byte[] buffer, int offset, int count)
	{
		int num = 0;
		// Never copies more than is stored or more than fits after offset in the caller's buffer.
		count = Math.Min(count, this.currentSize);
		count = Math.Min(count, buffer.Length - offset);
		int tailSpace = this.ringCapacity - this.rpos;
		int num2 = Math.Min(tailSpace, count);
		Buffer.BlockCopy(this.ring, this.rpos, buffer, offset, num2);
		this.rpos += num2;
		num = num2;
		// Wraps rpos to 0 when the first copy ends exactly at the ring end.
		this.rpos %= this.ringCapacity;
		int num3 = count - num2;
		// Second copy handles wrap-around, e.g. capacity 8, rpos 6, count 4: 2 bytes from the
		// tail, then 2 from index 0.
		if (num3 > 0)
		{
			this.rpos = 0;
			Buffer.BlockCopy(this.ring, this.rpos, buffer, offset + num2, num3);
			this.rpos += num3;
			num += num3;
		}
		// Checked before currentSize shrinks: only a read from a full ring can unblock a waiting
		// writer.
		if (this.ringCapacity == this.currentSize)
		{
			this.dataReadEvent.Set();
			this.dataReadEventAsync.Set();
		}
		this.currentSize -= num;
		if (this.currentSize == 0)
		{
			this.bufferIsEmptyEvent.Set();
			this.bufferIsEmptyEventAsync.Set();
		}
		this.streamReadPosition += (long)num;
		return num;
	}

	private int WriteInternal(byte[] buffer, int offset, int count)
	{
		int num = count;
		// Copies only up to the ring end; the caller loops to write the wrapped remainder from
		// index 0.
		num = Math.Min(this.ringCapacity - this.wpos, num);
		num = Math.Min(this.ringCapacity - this.currentSize, num);
		if (num > 0)
		{
			Buffer.BlockCopy(buffer, offset, this.ring, this.wpos, num);
			this.currentSize += num;
			this.wpos = (this.wpos + num) % this.ringCapacity;
			offset += num;
			this.dataWrittenEvent.Set();
			this.dataWrittenEventAsync.Set();
			// Any stored data means Flush must wait again.
			this.bufferIsEmptyEvent.Reset();
			this.bufferIsEmptyEventAsync.Reset();
		}
		return num;
	}

	public void CancelCurrentOperations()
	{
		object thisLock = this.thisLock;
		lock (thisLock)
		{
			Log.WriteInfo(512UL, "CancelCurrentOperations called", new object[0]);
			// Both events are manual reset, so cancellation stays in force for every later call
			// until ResetCancel.
			this.cancellationEvent.Set();
			this.cancellationEventAsync.Set();
		}
	}

	public void ResetCancel()
	{
		object thisLock = this.thisLock;
		lock (thisLock)
		{
			Log.WriteInfo(512UL, "ResetCancel called", new object[0]);
			this.cancellationEvent.Reset();
			this.cancellationEventAsync.Reset();
		}
	}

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

	private int ringCapacity;

	private byte[] ring;

	private int currentSize;

	private int rpos;

	private int wpos;

	private long streamReadPosition;

	private int readTimeout = -1;

	private AsyncManualResetEvent dataWrittenEventAsync;

	private AsyncManualResetEvent dataReadEventAsync;

	private AsyncManualResetEvent bufferIsEmptyEventAsync;

	private AsyncManualResetEvent cancellationEventAsync;

	private AutoResetEvent dataWrittenEvent;

	private AutoResetEvent dataReadEvent;

	private ManualResetEvent bufferIsEmptyEvent;

	private EventWaitHandle cancellationEvent;

	private object thisLock = new object();

	private SendRateControl sendRateControl = new SendRateControl();

	private InstanceLogger instanceLogger;
}
}

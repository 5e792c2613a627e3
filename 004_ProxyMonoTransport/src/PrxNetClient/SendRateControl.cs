using Nito.AsyncEx;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
/// <summary>
/// Token bucket: each token allows ChunkSize bytes, and one token accrues every OneTokenTimeslotMs.
/// </summary>
public class SendRateControl
{
	public SendRateControl()
	{
		this.Inited = false;
		this.CurrentBandwidth = -1;
	}

	public bool WaitToSendNextChunk(int dataSize, WaitHandle cancellationEvent)
	{
		if (dataSize <= 0)
		{
			return true;
		}
		int time = this.CalculateTimeAndTokensForData(dataSize);
		// True means send now; false means cancellation was signalled during the delay.
		return time == 0 || !cancellationEvent.WaitOne(time);
	}

	public async Task<bool> WaitToSendNextChunkAsync(int dataSize, AsyncManualResetEvent cancellationEventAsync, CancellationToken cancellationToken)
	{
		bool result;
		if (dataSize <= 0)
		{
			result = true;
		}
		else
		{
			int time = this.CalculateTimeAndTokensForData(dataSize);
			if (time == 0)
			{
				result = true;
			}
			else
			{
				Task task = TaskExtensions.Attach(Task.Delay(time), cancellationToken);
				Task task2 = await Task.WhenAny(new Task[]
				{
					task,
					cancellationEventAsync.WaitAsync()
				});
				result = (task == task2 && !task.IsCanceled);
			}
		}
		return result;
	}

	private int CalculateTimeAndTokensForData(int dataSize)
	{
		int result;
		lock (this.ThisLock)
		{
			// Without initialisation or with bandwidth -1, sending is unlimited.
			if (!this.Inited || this.CurrentBandwidth == -1)
			{
				result = 0;
			}
			else
			{
				this.AccumulateNewTokens();
				// Tokens needed round up, e.g. 5000 bytes with 4096-byte chunks need 2.
				int num = (int)Math.Ceiling((double)dataSize / (double)this.ChunkSize);
				if (this.TokensInTheBucket >= num)
				{
					this.TokensInTheBucket -= num;
					this.LastTimeWait = 0;
					result = 0;
				}
				else
				{
					int num2 = num - this.TokensInTheBucket;
					int num3 = (int)Math.Ceiling(this.OneTokenTimeslotMs * (double)num2);
					// A single wait is capped at 1000 ms and the debt is dropped rather than
					// carried over.
					if (num3 > 1000)
					{
						num3 = 1000;
						this.TokensInTheBucket = 0;
						this.BorrowedTokens = 0;
						this.LastTimeWait = num3;
						result = num3;
					}
					else if (num3 < 15 && this.BorrowedTokens + num2 < this.TokensCapacity / 3)
					{
						this.TokensInTheBucket = 0;
						this.BorrowedTokens += num2;
						this.LastTimeWait = 0;
						result = 0;
					}
					else
					{
						this.TokensInTheBucket = 0;
						this.LastTimeWait = num3;
						result = num3;
					}
				}
			}
		}
		return result;
	}

	private void AccumulateNewTokens()
	{
		if (this.Timestamp != DateTime.MinValue)
		{
			TimeSpan timeSpan = DateTime.Now - this.Timestamp;
			// The previous wait is subtracted so the sleep ordered last time does not also count
			// as earned tokens.
			int newTokens = (int)Math.Floor((timeSpan.TotalMilliseconds - (double)this.LastTimeWait) / this.OneTokenTimeslotMs);
			this.TokensInTheBucket = Math.Min(this.TokensCapacity, this.TokensInTheBucket + newTokens);
			if (this.BorrowedTokens != 0)
			{
				if (this.TokensInTheBucket >= this.BorrowedTokens)
				{
					this.TokensInTheBucket -= this.BorrowedTokens;
					this.BorrowedTokens = 0;
				}
				else
				{
					this.BorrowedTokens -= this.TokensInTheBucket;
					this.TokensInTheBucket = 0;
				}
			}
		}
		// Always updated, so the first call only sets the timestamp and earns no tokens.
		this.Timestamp = DateTime.Now;
	}

	private bool Inited { get; set; }

	private int CurrentBandwidth { get; set; }

	private int ChunkSize
	{
		get
		{
			return this.chunkSize;
		}
	}

	private int TokensCapacity
	{
		get
		{
			return this.tokensCapacity;
		}
	}

	private double OneTokenTimeslotMs
	{
		get
		{
			return this.oneTokenTimeslotMs;
		}
	}

	private int TokensInTheBucket { get; set; }

	private int BorrowedTokens { get; set; }

	private int LastTimeWait { get; set; }

	private DateTime Timestamp { get; set; }

	private int chunkSize;

	private int tokensCapacity;

	private double oneTokenTimeslotMs;

	private object ThisLock = new object();
}
}

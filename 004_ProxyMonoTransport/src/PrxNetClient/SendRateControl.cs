/*
 * Paces sends with a token bucket: each token covers ChunkSize bytes, one token is added per
 * OneTokenTimeslotMs and the bucket holds at most TokensCapacity. While Inited is false or
 * CurrentBandwidth is -1, which is how the constructor leaves them, no wait is ever imposed.
 */
using Nito.AsyncEx;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
public class SendRateControl
{
	public SendRateControl()
	{
		this.Inited = false;
		this.CurrentBandwidth = -1;
	}

	/// <summary>
	/// Returns true once the send may go ahead and false if cancellation is signalled during the
	/// wait, since WaitOne returns true when signalled.
	/// </summary>
	public bool WaitToSendNextChunk(int dataSize, WaitHandle cancellationEvent)
	{
		if (dataSize <= 0)
		{
			return true;
		}
		int time = this.CalculateTimeAndTokensForData(dataSize);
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
				Task delay = TaskExtensions.Attach(Task.Delay(time), cancellationToken);
				Task first = await Task.WhenAny(new Task[]
				{
					delay,
					cancellationEventAsync.WaitAsync()
				});
				result = (delay == first && !delay.IsCanceled);
			}
		}
		return result;
	}

	/// <summary>
	/// Example with ChunkSize 1000, timeslot 10 ms, capacity 30 and 2 tokens in the bucket, sending
	/// 4500 bytes: 5 tokens are needed and 3 are missing, giving 30 ms. That is at least 15 ms, so
	/// the bucket empties and 30 is returned. If only 1 token were missing (10 ms) and under 10
	/// were already borrowed, it would be borrowed with no wait. Any wait is capped at 1000 ms, and
	/// the debt is cleared when the cap applies.
	/// </summary>
	private int CalculateTimeAndTokensForData(int dataSize)
	{
		int result;
		lock (this.ThisLock)
		{
			if (!this.Inited || this.CurrentBandwidth == -1)
			{
				result = 0;
			}
			else
			{
				this.AccumulateNewTokens();
				int tokensNeeded = (int)Math.Ceiling((double)dataSize / this.ChunkSize);
				if (this.TokensInTheBucket >= tokensNeeded)
				{
					this.TokensInTheBucket -= tokensNeeded;
					this.LastTimeWait = 0;
					result = 0;
				}
				else
				{
					int missingTokens = tokensNeeded - this.TokensInTheBucket;
					int waitMs = (int)Math.Ceiling(this.OneTokenTimeslotMs * missingTokens);
					if (waitMs > 1000)
					{
						waitMs = 1000;
						this.TokensInTheBucket = 0;
						this.BorrowedTokens = 0;
						// The wait is remembered so that the next refill subtracts it from the
						// elapsed time and does not credit tokens the wait already paid for.
						this.LastTimeWait = waitMs;
						result = waitMs;
					}
					else if (waitMs < 15 && this.BorrowedTokens + missingTokens < this.TokensCapacity / 3)
					{
						this.TokensInTheBucket = 0;
						this.BorrowedTokens += missingTokens;
						this.LastTimeWait = 0;
						result = 0;
					}
					else
					{
						this.TokensInTheBucket = 0;
						this.LastTimeWait = waitMs;
						result = waitMs;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The first call only records the time. Example: 55 ms elapsed, LastTimeWait 30 and a 10 ms
	/// timeslot give floor(2.5) = 2 new tokens, and these pay off borrowed tokens before any stay
	/// in the bucket.
	/// </summary>
	private void AccumulateNewTokens()
	{
		if (this.Timestamp != DateTime.MinValue)
		{
			TimeSpan timeSpan = DateTime.Now - this.Timestamp;
			int newTokens = (int)Math.Floor((timeSpan.TotalMilliseconds - this.LastTimeWait) / this.OneTokenTimeslotMs);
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

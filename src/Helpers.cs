namespace TALDEZA.LanteTro
{
	using System;
	using System.Net.Http;
	using System.Threading;
	using System.Threading.Tasks;

	#region Extensions

	public static class TaskExtensions
	{
		/// <summary>
		/// Races the task against a delay. On timeout this throws TimeoutException, but the
		/// original task is not cancelled: it keeps running and its outcome is not observed here.
		/// </summary>
		public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
		{
			using (var timeoutCancellationTokenSource = new CancellationTokenSource())
			{
				var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
				if (completedTask == task)
				{
					// Stops the pending Delay so its timer is released before the source is
					// disposed.
					timeoutCancellationTokenSource.Cancel();
					// WhenAny returns the finished task without throwing. Awaiting it rethrows its
					// exception or returns its result.
					return await task; // Very important in order to propagate exceptions
				}
				else
				{
					throw new TimeoutException();
				}
			}
		}
	}

	#endregion Extensions

	#region Additional Classes

	/// <summary>
	/// Wraps another HttpContent and reports (bytes so far, total) after each buffer. Its headers
	/// are copied so Content-Type and Content-Length still go out.
	/// </summary>
	internal class ProgressableStreamContent : HttpContent
	{
		/// <summary>
		/// Size of the buffer used when reading the file content.
		/// The default size of 4K is optimal for transfers over the internet (TCP/IP),
		/// but it might be too slow when you access files on a fast and reliable network (or local host).
		/// </summary>
		private const int defaultBufferSize = 4096 * 5;

		private HttpContent content;
		private int bufferSize;
		private Action<long, long> progress;

		public ProgressableStreamContent(HttpContent content, Action<long, long> progress) : this(content, defaultBufferSize, progress) { }

		public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long> progress)
		{
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}

			if (bufferSize <= 0)
			{
				throw new ArgumentOutOfRangeException("bufferSize");
			}

			this.content = content;
			this.bufferSize = bufferSize;
			this.progress = progress;

			// Headers must be copied here because SerializeToStreamAsync streams the inner
			// content, not this object.
			foreach (var h in content.Headers)
			{
				this.Headers.Add(h.Key, h.Value);
			}
		}

		protected override Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext context)
		{
			return Task.Run(
				async () =>
				{
					try
					{
						var buffer = new byte[bufferSize];
						long size;
						// The total is the inner Content-Length, or 0 when that is absent, so
						// callers must tolerate a zero total.
						TryComputeLength(out size);
						var uploaded = 0;

						using (var sinput = await content.ReadAsStreamAsync())
						{
							while (true)
							{
								var read = sinput.Read(buffer, 0, buffer.Length);
								if (read <= 0)
									break;
								uploaded += read;
								// The count is of bytes read, reported before they are written.
								// With the 20480-byte default, a 50000-byte body reports 20480,
								// 40960, 50000.
								progress?.Invoke(uploaded, size);
								stream.Write(buffer, 0, read);
								stream.Flush();
							}
						}
						stream.Flush();
					}
					catch (Exception)
					{
						stream.Flush();
						stream.Dispose();
						throw;
					}
				}
			);
		}

		protected override bool TryComputeLength(out long length)
		{
			// A missing Content-Length is reported as 0 and as not known.
			length = content.Headers.ContentLength.GetValueOrDefault();
			return content.Headers.ContentLength.HasValue;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The wrapped content is disposed along with this wrapper, so it cannot be reused
				// afterwards.
				content.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	#endregion Additional Classes
}

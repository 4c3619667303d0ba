/*
 * Writes downloaded chunks to a file through a buffered stream and tracks the expected and
 * received byte counts for progress. The HTTP side calls ReceiveContentLengthHeader, ReceiveData,
 * OnRetry and CompleteContent through the interface. The caller opens the file first with
 * OpenFileStream and can then poll GetProgress and IsCompleted or call Cancel. Both counters go
 * through Interlocked, so their 64-bit reads are atomic.
 */
using UnityEngine;
using System.IO; 
using System.Threading;

namespace Custom.Coroutines
{
	/// <summary>
	/// File download handler with support for Content-Length HTTP header and progress reporting
	/// </summary>
	public class RoutineFileDownLoad : IDownloadHandlerHttpRequest
	{
		/// <summary>
		/// -1 means no length is known, and GetProgress then reports 0.
		/// </summary>
		private long m_ContentLength = -1;
		private long m_ContentReceived;
		private bool m_OverridedContentLength;
		private string m_FilePath;
		private volatile bool m_IsCanceled;
		private volatile bool m_IsCompleted;
		private BufferedStream m_FileStream;
		private int m_BufferSize = 1024;

		public RoutineFileDownLoad()
		{ }

		public RoutineFileDownLoad(int bufferSize)
		{
			m_BufferSize = bufferSize;
		}

		public long ContentLength
		{
			get { return Interlocked.Read(ref m_ContentLength); }
		}

		public long ContentReceived
		{
			get { return Interlocked.Read(ref m_ContentReceived); }
		}

		public void OpenFileStream(string filepath)
		{
			m_FilePath = filepath;
			m_FileStream = new BufferedStream(new FileStream(filepath, FileMode.Create, FileAccess.Write), m_BufferSize);
		}

		public void OverrideReceiveContentLengthHeader(long contentLength)
		{
			m_OverridedContentLength = true;
			Interlocked.Exchange(ref m_ContentLength, contentLength);
		}

		/// <summary>
		/// Returns false for a null or empty buffer or after Cancel. dataLength, not the buffer
		/// size, is counted and written. Without an open stream, bytes are counted but not written.
		/// </summary>
		bool IDownloadHandlerHttpRequest.ReceiveData(byte[] data, int dataLength)
		{
			if (data == null || data.Length <= 0 || m_IsCanceled)
			{
				return false;
			}
			Interlocked.Add(ref m_ContentReceived, dataLength);
			if (m_FileStream != null)
			{
				m_FileStream.Write(data, 0, dataLength);
			}			
			return true;
		}

		/// <summary>
		/// Reset clears the override and the length, so both are saved first and restored after the
		/// file is recreated, which FileMode.Create truncates. This needs the path set by
		/// OpenFileStream.
		/// </summary>
		void IDownloadHandlerHttpRequest.OnRetry()
		{
			var isOverridden = m_OverridedContentLength;
			var length = m_ContentLength;
			Reset();
			m_FileStream = new BufferedStream(new FileStream(m_FilePath, FileMode.Create, FileAccess.Write), m_BufferSize);

			if (isOverridden)
			{
				m_OverridedContentLength = isOverridden;
				Interlocked.Exchange(ref m_ContentLength, length);
			}
		}

		void IDownloadHandlerHttpRequest.CompleteContent()
		{
			// A stream whose last flush failed is still held, and the download is not completed.
			CloseFileStream();
			m_IsCompleted = m_FileStream == null;
		}

		void IDownloadHandlerHttpRequest.ReceiveContentLengthHeader(long contentLength)
		{
			if(!m_OverridedContentLength)
			{
				Interlocked.Exchange(ref m_ContentLength, contentLength);
			}
		}

		bool IDownloadHandlerHttpRequest.IsCanceled()
		{
			return m_IsCanceled;
		}

		public bool IsCompleted()
		{
			return m_IsCompleted;
		}

		/// <summary>
		/// A length that is unknown or 0 gives 0. For example, 512 of 2048 bytes gives 0.25; bytes
		/// received beyond the length are clamped, so 3000 of 2048 gives 1.
		/// </summary>
		public float GetProgress()
		{
			var contentLength = ContentLength;
			if(contentLength <= 0)
			{
				return 0f;
			}
			var contentReceived = (double)ContentReceived;
			if(contentReceived > contentLength)
			{
				contentReceived = contentLength;
			} 
			return (float)(contentReceived / contentLength);
		}

		/// <summary>
		/// Only sets the flag: later chunks are refused, but the stream stays open until
		/// CompleteContent or Reset.
		/// </summary>
		public void Cancel()
		{
			m_IsCanceled = true;
		}

		void CloseFileStream()
		{
			try
			{
				if (m_FileStream != null)
				{
					m_FileStream.Close();
					m_FileStream.Dispose();	
					m_FileStream = null;
				}
			}
			catch(System.Exception ex)
			{
				Debug.LogException(ex);
			}
		}

		/// <summary>
		/// Keeps the file path, so OnRetry can recreate the same file after this.
		/// </summary>
		public void Reset()
		{
			CloseFileStream();
			m_OverridedContentLength = false;
			m_IsCanceled = false;
			m_IsCompleted = false;
			Interlocked.Exchange(ref m_ContentLength, -1);
			Interlocked.Exchange(ref m_ContentReceived, 0);
		}
	}
}

/*
 * Reads from a NetworkStream into a growing byte buffer and hands out either CRLF-terminated lines
 * or fixed-size byte blocks from that same buffer. Whatever is left after a line or block stays
 * buffered for the next call, so lines and blocks can be read in sequence. Each network read waits
 * through the close signaler, so a close signal interrupts a blocked read.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace AirfoilServer.IPNetworking
{
	class AFSStreamLineReader
	{
		NetworkStream mStream;
		/// <summary>
		/// Holds bytes not yet consumed; null stands for empty, and it is never left as a
		/// zero-length array.
		/// </summary>
		byte[] mBuffer;
		AFSSyncCloseSignaler mCloseSignaler;
				
		public AFSStreamLineReader(NetworkStream stream, AFSSyncCloseSignaler closeSignaler)
		{
			mStream = stream;
			mCloseSignaler = closeSignaler;
		}
		
		public string ReadLine()
		{
			string line = null;
			// Keeps reading until a full line is buffered; an IOException from the stream is
			// turned into AFSConnectionClosed.
			while ((line = ReadLineFromBuffer()) == null)
			{
				try
				{
					ReadOnce();
				}
				catch (System.IO.IOException)
				{
					throw new AFSConnectionClosed();
				}
			}
			return line;
		}

		public byte[] ReadBytes(int bytes)
		{
			while ((this.mBuffer == null ? 0 : this.mBuffer.Length) < bytes)
			{
				try
				{
					ReadOnce();
				}
				catch (System.IO.IOException)
				{
					throw new AFSConnectionClosed();
				}
			}
			
			byte[] bytesRead = new byte[bytes];
			Array.Copy(mBuffer, bytesRead, bytes);
			
			// Bytes past the requested block are moved into a new array for later calls.
			int remainingByteCount = mBuffer.Length - bytes;
			if (remainingByteCount > 0)
			{
				byte[] remainingBytes = new byte[remainingByteCount];
				Array.Copy(mBuffer, bytes, remainingBytes, 0, remainingByteCount);
				mBuffer = remainingBytes;
			}
			else
			{
				mBuffer = null;
			}
			
			return bytesRead;
		}

		private string ReadLineFromBuffer()
		{
			string line = null;
			
			if (mBuffer == null) return line;
			
			int k;
			byte lastChar = 0;
			bool foundRealEnd = false;
			for (k = 0; k < mBuffer.Length; k++)
			{
				// lastChar starts at 0, so a line ends only at a "\r" followed by "\n"; a bare
				// "\n" does not end one.
				if (lastChar == '\r' && mBuffer[k] == '\n') 
				{
					foundRealEnd = true;
					break;
				}
				lastChar = mBuffer[k];
			}
			
			if(foundRealEnd)
			{
				// k is the index of "\n", so k-1 drops the "\r": for "OK\r\n" k is 3, the line is
				// "OK" and 4 bytes are consumed.
				int lineLen = k-1;
				line = Encoding.UTF8.GetString(mBuffer, 0, lineLen);

				int newBufferLen = mBuffer.Length - (lineLen + 2);
				if (newBufferLen > 0)
				{
					byte[] newBuffer = new byte[newBufferLen];
					Array.Copy(mBuffer, lineLen + 2, newBuffer, 0, newBufferLen);
					mBuffer = newBuffer;
				}
				else
				{
					mBuffer = null;
				}
			}

			return line;
		}
		
		private void ReadOnce()
		{
			// read out a network command
			byte[] buffer = new byte[0x1000];
			// Reads at most 4096 bytes; the callback does nothing, since completion is observed
			// through the wait handle instead.
			IAsyncResult readResult = mStream.BeginRead(buffer, 0, buffer.Length, AFSSyncCloseSignaler.NothingAsyncCb, null);
			// Throws AFSSyncClosedException if close is signaled before the read completes.
			this.mCloseSignaler.WaitOnAsyncResult(readResult);
			int bytesRead = mStream.EndRead(readResult);
			
			// if we got some data, append to our buffer
			if (bytesRead > 0 && this.mBuffer != null)
			{
				byte[] newLineBuffer = new byte[this.mBuffer.Length + bytesRead];
				Array.Copy(this.mBuffer, newLineBuffer, this.mBuffer.Length);
				Array.Copy(buffer, 0, newLineBuffer, this.mBuffer.Length, bytesRead);
				mBuffer = newLineBuffer;
			}
			else if (bytesRead > 0)
			{
				mBuffer = new byte[bytesRead];
				Array.Copy(buffer, mBuffer, bytesRead);
			}
				
			// A zero-byte read means the remote end closed, which is reported as
			// AFSConnectionClosed.
			if (bytesRead == 0)
			{
				throw new AFSConnectionClosed();
			}
		}
	}
}

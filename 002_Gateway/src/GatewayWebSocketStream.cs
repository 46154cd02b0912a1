/*
 * Adapts a WebSocket to a Stream of binary messages so stream-based channel code can run over it.
 * A read returns the bytes of one receive, skipping empty messages up to a limit; a write splits
 * its data into complete messages of bounded size. The synchronous methods block on the
 * asynchronous ones, and seeking and length are unsupported.
 */
using System.Net.WebSockets;

internal sealed class GatewayWebSocketStream:System.IO.Stream
{
	/// <summary>
	/// 16384 bytes: a 40000-byte write goes out as messages of 16384, 16384 and 7232 bytes.
	/// </summary>
	const int MaximumMessageBytes=16*1024;
	/// <summary>
	/// Sixteen consecutive empty receives within one read end it with an IOException.
	/// </summary>
	const int MaximumEmpty=16;
	private readonly WebSocket socket;
	public GatewayWebSocketStream(WebSocket socket)
	{
		this.socket=socket;
	}
	public override bool CanRead=>true;
	public override bool CanSeek=>false;
	public override bool CanWrite=>true;
	public override long Length=>throw new NotSupportedException();
	public override long Position
	{
		get=>throw new NotSupportedException();
		set=>throw new NotSupportedException();
	}
	/// <summary>
	/// Nothing is buffered, since every write sends complete messages directly.
	/// </summary>
	public override void Flush(){}
	public override Task FlushAsync(CancellationToken cancellationToken)
	{
		return cancellationToken.IsCancellationRequested
			?Task.FromCanceled(cancellationToken)
			:Task.CompletedTask;
	}
	public override int Read(byte[] buffer,int offset,int count)
	{
		// Blocks the calling thread until the asynchronous receive finishes.
		return ReadAsync(buffer.AsMemory(offset,count)).AsTask().GetAwaiter().GetResult();
	}
	public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)
	{
		return ReadAsync(new Memory<byte>(buffer,offset,count),cancellationToken).AsTask();
	}
	public override async System.Threading.Tasks.ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellationToken=default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if(buffer.IsEmpty)
			return 0;
		for(var attempt=0;attempt<MaximumEmpty;attempt++)
		{
			// A receive may return only part of a message, so a read can return fewer bytes than
			// requested; the rest arrives on later reads.
			var result=await socket.ReceiveAsync(buffer,cancellationToken);
			// Text and Close messages both throw, so the peer closing surfaces as an IOException
			// rather than a zero-byte end of stream.
			if(result.MessageType!=WebSocketMessageType.Binary)
				throw new IOException("Получено недопустимое сообщение транспортного туннеля TLS.");
			if(result.Count!=0)
				return result.Count;
		}
		throw new IOException("Получено слишком много пустых сообщений транспортного туннеля TLS.");
	}
	public override void Write(byte[] buffer,int offset,int count)
	{
		WriteAsync(buffer.AsMemory(offset,count)).AsTask().GetAwaiter().GetResult();
	}
	public override Task WriteAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)
	{
		return WriteAsync(buffer.AsMemory(offset,count),cancellationToken).AsTask();
	}
	public override async System.Threading.Tasks.ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,CancellationToken cancellationToken=default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		while(!buffer.IsEmpty)
		{
			var count=Math.Min(MaximumMessageBytes,buffer.Length);
			// Each chunk is sent with endOfMessage true, making it a separate WebSocket message.
			await socket.SendAsync(buffer[..count],WebSocketMessageType.Binary,true,cancellationToken);
			buffer=buffer[count..];
		}
	}
	public override long Seek(long offset,System.IO.SeekOrigin origin)
	{
		throw new NotSupportedException();
	}
	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
}

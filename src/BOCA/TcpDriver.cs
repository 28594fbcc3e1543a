/*
 * Sends and receives printer bytes over a TCP socket. The factory creates a driver and connects it
 * to the stored IP address and port before returning it. ConnectAsync opens a new socket only when
 * none exists or the current one reports that it is not connected, and it waits for the network to
 * be available first. Write and ReadAsync act only while the client reports connected.
 */
using System.Text.Json.Serialization;
using System.Net.Sockets;
using BrineRex.Support;
using BrineRex.BOCA;

namespace BrineRex.BOCA;

public class TcpDriver : IDriver
{
	protected TcpClient? TcpClient;
	protected NetworkStream? NetworkStream;
	protected bool Disposed;

	public virtual async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
	{
		if (TcpClient is null || !TcpClient.Connected)
		{
			// Disposes the stale client and stream before replacing them, so a dropped connection
			// doesn't keep its socket open.
			TcpClient?.Dispose();
			if (NetworkStream is not null)
				await NetworkStream.DisposeAsync();

			await NetworkUtils.WaitForNetworkAvailableAsync(cancellationToken);

			TcpClient = new TcpClient();
			await TcpClient.ConnectAsync(ipAddress, port, cancellationToken);
			NetworkStream = TcpClient.GetStream();
		}
	}

	public virtual void Write(byte[] data)
	{
		if (TcpClient is not null && TcpClient.Connected)
		{
			NetworkStream?.Write(data, 0, data.Length);
			return;
		}

		throw new Exception("no connection to printer");
	}

	public virtual async Task<byte[]> ReadAsync(int bufferSize, CancellationToken cancellationToken = default)
	{
		if (TcpClient is null || NetworkStream is null || !TcpClient.Connected)
			return [];

		var buffer = new byte[bufferSize];
		var bytesRead = await NetworkStream.ReadAsync(buffer, cancellationToken);

		// Trims the result to the bytes actually received: with bufferSize 64 and 3 bytes
		// arriving, a 3-byte array is returned; a closed stream gives 0 bytes and an empty array.
		return buffer.Take(bytesRead).ToArray();
	}

	public virtual void Close() => this.Dispose();

	protected virtual void Dispose(bool disposing)
	{
		if (Disposed)
			return;

		if (disposing)
		{
			// Disposes the stream before the client that owns its socket.
			NetworkStream?.Dispose();
			TcpClient?.Dispose();
		}

		Disposed = true;
	}

	public void Dispose()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	~TcpDriver()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: false);
	}
}

public class TcpDriverFactory(string ipAddress, int port) : IDriverFactory<TcpDriver>, IAsyncDriverFactory<TcpDriver>
{
	[JsonPropertyName("ip")]
	public string IpAddress { get; set; } = ipAddress;

	[JsonPropertyName("port")]
	public int Port { get; set; } = port;

    async Task<IDriver> IDriverFactory<TcpDriver>.CreateAsync() => await this.CreateAsync();

    public async Task<TcpDriver> CreateAsync()
	{
		var tcpDriver = new TcpDriver();
		await tcpDriver.ConnectAsync(this.IpAddress, this.Port);
		return tcpDriver;
	}
}

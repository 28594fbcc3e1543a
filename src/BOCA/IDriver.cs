/*
 * Defines the byte-level printer connection plus two factory shapes: one that returns any IDriver
 * and one that returns the concrete driver type.
 */
namespace BrineRex.BOCA;

public interface IDriver : IDisposable
{
	void Write(byte[] data);

	Task<byte[]> ReadAsync(int bufferSize, CancellationToken cancellationToken = default);

	void Close();
}

public interface IDriverFactory<out T> where T : IDriver
{
	Task<IDriver> CreateAsync();
}

public interface IAsyncDriverFactory<T> where T : IDriver
{
	Task<T> CreateAsync();
}

using System.Security.Cryptography;

namespace BriviRa.Exchange;

/// <summary>
/// Принимает объект подтверждённой почты последовательными частями.
/// Длина, порядок и итоговый SHA-256 всегда проверяются до создания общего ресурса.
/// </summary>
public sealed class PullSpoolReceiver : IDisposable
{
	private PullSpool.Storage? storage;
	private readonly PullManifest manifest;
	private readonly IncrementalHash hash = IncrementalHash.CreateHash(
		HashAlgorithmName.SHA256);
	private bool disposed;

	/// <summary>
	/// Создаётся только внутренним приёмником хранилища.
	/// </summary>
	/// <param name="storage">Временное хранилище.</param>
	/// <param name="manifest">Подтверждённый манифест.</param>
	internal PullSpoolReceiver(PullSpool.Storage storage, PullManifest manifest)
	{
		this.storage = storage;
		this.manifest = manifest;
	}

	/// <summary>
	/// Номер ожидаемой части.
	/// </summary>
	public long NextPart { get; private set; }

	/// <summary>
	/// Принимает очередную часть и обновляет общий SHA-256 объекта.
	/// </summary>
	/// <param name="data">Данные части.</param>
	/// <param name="cancellationToken">Токен отмены.</param>
	public async Task AppendAsync(byte[] data, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(data);
		PullSpool.Storage writeStorage = storage
			?? throw new ObjectDisposedException(nameof(PullSpoolReceiver));
		// The index check comes first, so a part beyond PartCount is rejected without asking the
		// manifest for its length.
		if(NextPart >= manifest.PartCount ||
			data.Length != manifest.GetPartLength(NextPart))
			throw new InvalidDataException("Длина части не совпадает с описанием объекта.");

		await writeStorage.WriteAsync(
				NextPart,
				data,
				cancellationToken)
			.ConfigureAwait(false);
		// The hash and NextPart advance only after the write succeeds, so a failed write leaves
		// both at the current part.
		hash.AppendData(data);
		NextPart++;
	}

	/// <summary>
	/// Завершает принятие, только если получены все части и итоговый хэш совпал.
	/// </summary>
	public PullSpoolBlob Complete()
	{
		PullSpool.Storage completedStorage = storage
			?? throw new ObjectDisposedException(nameof(PullSpoolReceiver));
		// FixedTimeEquals returns false for a digest of another length, so a wrong-sized manifest
		// hash also fails here.
		if(NextPart != manifest.PartCount ||
			!CryptographicOperations.FixedTimeEquals(hash.GetCurrentHash(),
				Convert.FromHexString(manifest.Sha256)))
			throw new InvalidDataException("Объект не совпал с подтверждённым описанием.");

		PullSpoolBlob blob = new(completedStorage, manifest);
		// Clearing the field hands the storage to the blob; otherwise Dispose would close it.
		storage = null;
		Dispose();
		return blob;
	}

	/// <summary>
	/// Освобождает приёмник и его внутренний ресурс.
	/// </summary>
	public void Dispose()
	{
		if(disposed) return;
		disposed = true;
		hash.Dispose();
		Interlocked.Exchange(ref storage, null)?.Dispose();
	}
}

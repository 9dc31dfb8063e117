namespace SytaNorUpdate;

/// <summary>
/// Downloads one manifest file to the destination, reporting progress as a percent.
/// </summary>
public interface IPayloadSource
{
    Task DownloadAsync(UpdateFileEntry file, string destination, IProgress<int> percent, CancellationToken cancellationToken);
}

/*
 * Declares the file storage operations. A request can be uploaded after being checked against a
 * FileType, and an optional IFormFile can be uploaded as an image. A file can be removed by its
 * path or read back as a stream, either whole or for a byte range.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace Pelrilia.Application.Common.FileStorage;

public interface IFileStorageService : ITransientService
{
    Task<string> UploadAsync<T>(FileUploadRequest request, FileType supportedFileType, CancellationToken cancellationToken = default)
        where T : class;

    Task RemoveAsync(string path, CancellationToken cancellationToken = default);
    Task<string> UploadImageAsync<T>(IFileStorageService fileStorage, IFormFile? file, CancellationToken cancellationToken) where T : class;
    Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// rangeStart and rangeEnd are nullable, so either bound of the byte range can be left out.
    /// </summary>
    Task<Stream> GetFileStreamAsync(string path, long? rangeStart, long? rangeEnd, CancellationToken cancellationToken = default);
}

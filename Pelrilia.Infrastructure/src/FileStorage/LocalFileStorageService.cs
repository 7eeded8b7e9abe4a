/*
 * Saves uploaded files to a folder on the local disk and returns web paths under /files.
 * FileStorageStartup serves that same folder through the static files middleware, so a returned
 * path can be fetched directly. Uploads arrive as base64 text, are checked against the extensions
 * listed on the FileType value, and land under a folder per file type and entity type. FullPath
 * turns either a returned /files path or a bare relative path back into a disk path for removal
 * and reads.
 */
using System.ComponentModel;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Domain.Common;

namespace Pelrilia.Infrastructure.FileStorage;

/// <summary>
/// Keeps files in the folder FileStorageSettings:Path (relative to the content root) and returns
/// their URL under /files, where the server serves them.
/// </summary>
public class LocalFileStorageService : IFileStorageService
{
    public const string RequestPath = "/files";

    private readonly string _root;

    public LocalFileStorageService(IConfiguration config, IHostEnvironment env) => _root = RootPath(config, env);

    /// <summary>
    /// An absolute configured path is used as it is; a relative one is joined to the content root,
    /// and "Files" is used when none is set.
    /// </summary>
    public static string RootPath(IConfiguration config, IHostEnvironment env) =>
        Path.GetFullPath(Path.Combine(env.ContentRootPath, config["FileStorageSettings:Path"] ?? "Files"));

    public async Task<string> UploadAsync<T>(FileUploadRequest request, FileType supportedFileType, CancellationToken cancellationToken = default)
        where T : class
    {
        string extension = request.Extension.ToLowerInvariant();
        // The FileType field's Description holds a comma-separated list. Entries are not trimmed,
        // so they must match the lower-cased extension exactly, dot included.
        string accepted = typeof(FileType).GetField(supportedFileType.ToString())!.GetCustomAttribute<DescriptionAttribute>()!.Description;
        if (!accepted.Split(',').Contains(extension))
        {
            throw new CustomException($"File format {extension} is not supported for {supportedFileType}.", null, HttpStatusCode.BadRequest);
        }

        string data = request.Data;
        // A data URL such as "data:image/png;base64,AAAA" is cut down to "AAAA"; 7 is the length
        // of "base64,".
        int comma = data.IndexOf("base64,", StringComparison.Ordinal);
        if (data.StartsWith("data:", StringComparison.Ordinal) && comma >= 0)
        {
            data = data[(comma + 7)..];
        }

        // A new Guid in N form (32 hex digits) makes each name unique, e.g. Image/{entity
        // name}/<guid>.png.
        string relative = $"{supportedFileType}/{typeof(T).Name}/{Guid.NewGuid():N}{extension}";
        string fullPath = FullPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Bad base64 throws FormatException here, after the folder has already been created.
        await File.WriteAllBytesAsync(fullPath, Convert.FromBase64String(data), cancellationToken);
        return $"{RequestPath}/{relative}";
    }

    public Task RemoveAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(FullPath(path)))
        {
            File.Delete(FullPath(path));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Goes through the passed fileStorage, not this instance, and returns null when no file is
    /// given.
    /// </summary>
    public async Task<string> UploadImageAsync<T>(IFileStorageService fileStorage, IFormFile? file, CancellationToken cancellationToken)
        where T : class
    {
        if (file is null)
        {
            return null!;
        }

        using var memoryStream = new MemoryStream();
        await file.CopyToAsync(memoryStream, cancellationToken);
        var request = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = Convert.ToBase64String(memoryStream.ToArray())
        };
        return await fileStorage.UploadAsync<T>(request, FileType.Image, cancellationToken);
    }

    /// <summary>Stream.Null when the file is not there.</summary>
    public Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationToken = default)
    {
        string fullPath = FullPath(path);
        return Task.FromResult<Stream>(File.Exists(fullPath) ? File.OpenRead(fullPath) : Stream.Null);
    }

    /// <summary>The bytes from rangeStart to rangeEnd, both inclusive; Stream.Null when the file is not there.</summary>
    public async Task<Stream> GetFileStreamAsync(string path, long? rangeStart, long? rangeEnd, CancellationToken cancellationToken = default)
    {
        string fullPath = FullPath(path);
        if (!File.Exists(fullPath))
        {
            return Stream.Null;
        }

        await using var file = File.OpenRead(fullPath);
        long start = rangeStart ?? 0;
        // Example: for a 1000-byte file with start 100 and no end, this reads bytes 100-999, which
        // is 900 bytes; an end past 999 is clamped to 999.
        long end = Math.Min(rangeEnd ?? file.Length - 1, file.Length - 1);
        // A start past the end gives an empty array, and nothing is read.
        var part = new byte[Math.Max(0, end - start + 1)];
        file.Seek(start, SeekOrigin.Begin);
        await file.ReadExactlyAsync(part, cancellationToken);
        return new MemoryStream(part);
    }

    private string FullPath(string path)
    {
        // Example: "/files/Image/a.png" becomes "Image/a.png", while "Image/a.png" is kept as it
        // is.
        string relative = path.TrimStart('/');
        if (relative.StartsWith(RequestPath[1..] + "/", StringComparison.Ordinal))
        {
            relative = relative[RequestPath.Length..];
        }

        return Path.Combine(_root, relative);
    }
}

public static class FileStorageStartup
{
    /// <summary>Serves the stored files at their URLs.</summary>
    public static IApplicationBuilder UseFileStorage(this IApplicationBuilder app, IConfiguration config)
    {
        string root = LocalFileStorageService.RootPath(config, app.ApplicationServices.GetRequiredService<IHostEnvironment>());
        // The folder is created first because PhysicalFileProvider throws when its root folder is
        // missing.
        Directory.CreateDirectory(root);
        return app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            RequestPath = LocalFileStorageService.RequestPath,
            ServeUnknownFileTypes = true
        });
    }
}

namespace Pelrilia.Application.Common.FileStorage;

public class FileUploadRequest
{
    public string Name { get; set; } = default!;
    public string Extension { get; set; } = default!;

    /// <summary>The content as base64, or as a data URL ("data:...;base64,...").</summary>
    public string Data { get; set; } = default!;
}

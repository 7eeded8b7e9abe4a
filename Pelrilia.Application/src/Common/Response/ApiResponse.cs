namespace Pelrilia.Application.Common.Response;

/// <summary>
/// The envelope of every API answer: success or failure, a message, and the errors.
/// </summary>
public class ApiResponse
{
    public bool Succeeded { get; set; }

    public string Message { get; set; } = string.Empty;

    public List<string>? Errors { get; set; }

    public static ApiResponse Success(string message) => new() { Succeeded = true, Message = message };

    public static ApiResponse Error(string message, List<string>? errors = null) =>
        new() { Succeeded = false, Message = message, Errors = errors };
}

public class ApiResponse<T> : ApiResponse
{
    public T? Data { get; set; }

    public static ApiResponse<T> Success(T data, string message) =>
        new() { Succeeded = true, Message = message, Data = data };
}

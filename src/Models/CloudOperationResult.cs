namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// Outcome of a portal call: Success, or the German message to show in ErrorMessage.
/// </summary>
public class CloudOperationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? Message { get; init; }

    public static CloudOperationResult Successful() => new() { Success = true };

    public static CloudOperationResult Successful(string message) => new() { Success = true, Message = message };

    public static CloudOperationResult Failed(string error) => new() { ErrorMessage = error };
}

/// <summary>
/// Outcome of a portal call that returns a value in Data.
/// </summary>
public class CloudOperationResult<T> : CloudOperationResult
{
    public T Data { get; init; } = default!;

    public static CloudOperationResult<T> Successful(T data) => new() { Success = true, Data = data };

    public static new CloudOperationResult<T> Failed(string error) => new() { ErrorMessage = error };
}

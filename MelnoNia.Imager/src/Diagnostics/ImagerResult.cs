/*
 * Two immutable result types each carry either a success or a failure with an error code and a
 * message, and the generic one also carries a value; since the constructors are private, instances
 * come only from the static Success and Failure factories.
 */
namespace MelnoNia.Imager.Diagnostics;

/// <summary>
/// Ergebnis-Wrapper.
/// Kapselt strukturierte Errors mit ErrorCode-Strings.
/// </summary>
public readonly record struct ImagerResult<T>
{
    /// <summary>
    /// A default-initialised instance reads as a failure with null code and message.
    /// </summary>
    public bool    IsSuccess  { get; }
    public T?      Value      { get; }
    public string? ErrorMessage { get; }
    public string? ErrorCode   { get; }

    private ImagerResult(bool success, T? value, string? message, string? code)
    {
        IsSuccess    = success;
        Value        = value;
        ErrorMessage = message;
        ErrorCode    = code;
    }

    public static ImagerResult<T> Success(T value) => new(true, value, null, null);

    /// <summary>
    /// Value stays default(T), so callers check IsSuccess before reading it; the code comes before
    /// the message here, the reverse of the constructor's order.
    /// </summary>
    public static ImagerResult<T> Failure(string code, string message) =>
        new(false, default, message, code);
}

/// <summary>
/// Variante ohne Wert (Void-Erfolgsfall).
/// </summary>
public readonly record struct ImagerResult
{
    public bool    IsSuccess  { get; }
    public string? ErrorMessage { get; }
    public string? ErrorCode   { get; }

    private ImagerResult(bool success, string? message, string? code)
    {
        IsSuccess    = success;
        ErrorMessage = message;
        ErrorCode    = code;
    }

    public static ImagerResult Success()                           => new(true,  null,     null);
    public static ImagerResult Failure(string code, string message) => new(false, message,  code);
}

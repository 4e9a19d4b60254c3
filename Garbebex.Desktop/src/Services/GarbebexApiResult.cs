namespace Garbebex.Desktop.Services;

/// <summary>
/// Value is set only for Ok; error results carry ErrorCode and ErrorMessage instead, and either of
/// these may be null.
/// </summary>
public sealed record GarbebexApiResult<T>
{
    public GarbebexApiOutcome Outcome { get; init; }
    public T? Value { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// A plain, unit-like value type for void-success contracts (no JSON body to decode).
/// <see cref="GarbebexApiOutcome.Ok"/> with <c>Value = Unit.Value</c> is the success signal; C#'s
/// built-in <c>void</c> cannot carry a value.
/// </summary>
public sealed record Unit
{
    /// <summary>
    /// One shared instance, so success results with no body do not allocate.
    /// </summary>
    public static readonly Unit Value = new();
}

/// <summary>Convenience constructors for a shared error outcome, reused across generics.</summary>
public static class GarbebexApiResult
{
    public static GarbebexApiResult<T> Ok<T>(T value) =>
        new() { Outcome = GarbebexApiOutcome.Ok, Value = value };

    /// <summary>
    /// Leaves Value at its default, so callers must check Outcome before reading Value.
    /// </summary>
    public static GarbebexApiResult<T> Error<T>(GarbebexApiOutcome outcome, string? code = null, string? message = null) =>
        new() { Outcome = outcome, ErrorCode = code, ErrorMessage = message };
}

/*
 * Return values for editor operations. EditorResult carries a success flag plus an optional
 * reason. EditorReturnResult<T> carries a value plus an optional reason and treats a null value
 * with a reason as failure. The implicit conversion lets a method returning EditorReturnResult<T>
 * just return its value, and a null value picks up a default reason.
 */
using System.Diagnostics.CodeAnalysis;

namespace Nucleus.ModelEditor;

/// <summary>
/// The result of an edit operation.
/// </summary>
public struct EditorResult
{
    public bool Succeeded;
    public string? Reason;
    /// <summary>
    /// Returns a result signifying changes to the object occured successfully.
    /// </summary>
    public static EditorResult OK => new(true);
    /// <summary>
    /// Returns a result that says the operation failed/was not applicable.
    /// </summary>
    public static EditorResult NotApplicable => new(false);

    /// <summary>
    /// Constructs an instance of an editor result representing success.
    /// </summary>
    public EditorResult()
    {
        this.Succeeded = true;
        this.Reason = null;
    }

    /// <summary>
    /// Constructs an instance of an editor result representing success or a failure.
    /// </summary>
    /// <param name="reason">If this exist, this result represents a failure.</param>
    public EditorResult(string? reason = null)
    {
        this.Succeeded = reason is null;
        this.Reason = reason;
    }

    /// <summary>
    /// Constructs an instance of an editor result representing success or a failure.
    /// </summary>
    /// <param name="succeeded">If true, this result does not specify a failure.</param>
    /// <param name="reason">If non-destructive changes have been performed, success can be true but reason still applies.</param>
    public EditorResult(bool succeeded, string? reason = null)
    {
        // OK and NotApplicable are built through this overload, giving Succeeded true or false
        // with a null Reason.
        this.Succeeded = succeeded;
        this.Reason = reason;
    }
}

/// <summary>
/// The result of a method returning a value.
/// </summary>
/// <typeparam name="T">The value being returned.</typeparam>
public struct EditorReturnResult<T>
{
    /// <summary>
    /// Failed needs both a null Result and a set Reason; with Result and Reason both null, as in a
    /// default instance, Failed is false, yet ResultOrThrow still throws because Result is null.
    /// </summary>
    public T Result;
    /// <summary>
    /// A Reason stored next to a non-null Result does not mark failure; ResultOrThrow uses it as
    /// the exception message when Result is null.
    /// </summary>
    public string? Reason;

    /// <summary>
    /// True if the method failed and the result value should not be used.
    /// </summary>
    [MemberNotNullWhen(false, nameof(Result))]
    [MemberNotNullWhen(true, nameof(Reason))]
    public bool Failed => Result is null && Reason is not null;

    /// <summary>
    /// Gets the result of the method returning a value;
    /// guaranteed not to be null. Throws an exception if
    /// the model was not created successfully.
    /// </summary>
    public T ResultOrThrow => (Result) ?? throw new NullReferenceException(Reason);

    public EditorReturnResult(T result, string? reason = null)
    {
        this.Result = result;
        this.Reason = reason;
    }

    public static implicit operator EditorReturnResult<T>(T result)
    {
        // Example: returning null with T = string gives Result null and Reason "No reason
        // provided.", so Failed is true; a non-null value gets no Reason.
        if (result is not null)
        {
            return new(result);
        }
        return new(result, reason: "No reason provided.");
    }
}

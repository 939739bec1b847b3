using System;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Net
{
    /// <summary>
    /// One plain HTTP check and what it proves: the status it should answer
    /// with and, where there is one, how its body should begin.
    /// <para>
    /// Such checks are sanity only, never a verdict.
    /// </para>
    /// </summary>
    public sealed record WebCheck(
        Uri Url, string Operator, HttpCheckPurpose Purpose, int ExpectedStatus, string? ExpectedBodyPrefix);
}

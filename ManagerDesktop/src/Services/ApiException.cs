/*
 * Exception carrying a numeric status code and an optional retry delay alongside its message.
 */
using System;

namespace ManagerDesktop.Services;

public class ApiException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// Null unless the constructor received a delay.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public ApiException(int statusCode, string message, TimeSpan? retryAfter = null) : base(message)
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }
}

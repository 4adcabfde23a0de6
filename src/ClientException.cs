/*
 * Carries an HTTP status code and an optional response body as an exception whose message reads
 * like "404 NotFound".
 */
using System;
using System.Net;

namespace home_file_manager;

public class ClientException : Exception
{
    public ClientException(HttpStatusCode statusCode, string? content = null) : base($"{(int)statusCode} {statusCode}")
    {
        this.StatusCode = statusCode;
        this.Content = content;
    }

    public HttpStatusCode StatusCode { get; }

    public string? Content { get; }
}

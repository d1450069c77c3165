// Stand-in for the KSeF client library (see README): the errors the client raises when the
// service refuses a call.
using System.Net;

namespace KSeF.Client.Core.Exceptions;

public class KsefApiException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public class KsefRateLimitException(string message, int? retryAfterSeconds, TimeSpan recommendedDelay)
    : KsefApiException(message, HttpStatusCode.TooManyRequests)
{
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;

    public TimeSpan RecommendedDelay { get; } = recommendedDelay;

    public string GetRateLimitDescription() =>
        $"Przekroczono limit zapytań do KSeF. Spróbuj ponownie za {RetryAfterSeconds ?? (int)RecommendedDelay.TotalSeconds} sekund.";
}

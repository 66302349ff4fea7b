/*
 * Holds the HTTP status, error code and optional retry delay of a failed API call; status 401
 * counts as unauthorized.
 */
namespace GameLauncher.ApiClient;

public sealed class ApiException : Exception
{
  public ApiException(int status, string code, string message, Exception? inner = null)
    : base(message, inner) { Status = status; Code = code; }

  public int Status { get; }
  public string Code { get; }
  public TimeSpan? RetryAfter { get; init; }
  public bool IsUnauthorized => Status == 401;
}

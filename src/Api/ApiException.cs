namespace Orate.Api;

/// <summary>A failed response from the API: the HTTP status plus the API's own
/// <c>{ code, message }</c> body.</summary>
public sealed class ApiException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    /// <summary>
    /// Either signal counts, so a non-401 status carrying the "unauthorized" code still reports
    /// true.
    /// </summary>
    public bool IsUnauthorized => Status is 401 || Code is "unauthorized";
}

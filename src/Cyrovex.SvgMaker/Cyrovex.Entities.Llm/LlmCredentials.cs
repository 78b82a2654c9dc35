namespace Cyrovex.Entities.Llm;

/// <summary>
/// Набор учётных данных для вызова LLM-провайдера, разрешённый из <see cref="LlmOwner"/>.
/// </summary>
public sealed class LlmCredentials
{
    /// <summary>
    /// Null when the prefixed environment variable is unset. Only OwnerName defaults to empty.
    /// </summary>
    public LlmOwner Owner { get; init; }
    public string OwnerName { get; init; } = string.Empty;
    public string Token { get; init; }
    public string MetricsApiKey { get; init; }
    public string ApiUrl { get; init; }
}

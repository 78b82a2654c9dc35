using System;

namespace Cyrovex.Entities.Llm;

/// <summary>
/// Разрешает опцию запроса <see cref="LlmOwner"/> в учётные данные из переменных среды
/// с префиксом владельца (<c>EP_TOKEN</c>, <c>EP_METRICS_API_KEY</c>, <c>EP_API_URL</c> и т.д.).
/// </summary>
public static class LlmOwnerResolver
{
    /// <summary>
    /// Environment variables are read on every call, so an unset variable gives a null field rather
    /// than an error. An undefined enum value throws.
    /// </summary>
    public static LlmCredentials Resolve(LlmOwner owner)
    {
        return owner switch
        {
            LlmOwner.Ep => Build(LlmOwner.Ep, "Alex Example", "EP"),
            LlmOwner.Dw => Build(LlmOwner.Dw, "DW", "DW"),
            _ => throw new ArgumentOutOfRangeException(nameof(owner), owner, "Unknown LLM owner")
        };
    }

    /// <summary>
    /// Each variable name is the prefix plus a suffix. For example, prefix "DW" reads DW_TOKEN,
    /// DW_METRICS_API_KEY and DW_API_URL.
    /// </summary>
    private static LlmCredentials Build(LlmOwner owner, string ownerName, string prefix)
    {
        return new LlmCredentials
        {
            Owner = owner,
            OwnerName = ownerName,
            Token = Env(prefix + "_TOKEN"),
            MetricsApiKey = Env(prefix + "_METRICS_API_KEY"),
            ApiUrl = Env(prefix + "_API_URL"),
        };
    }

    private static string Env(string name) => Environment.GetEnvironmentVariable(name);
}

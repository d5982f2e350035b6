using System.Text.Json.Serialization;

namespace BRAVANIA.SimCard.Protocol;

/// <summary>
/// 响应 DTO
/// </summary>
public sealed class SimCardResponse
{
    /// <summary>
    /// Echoes the requestId of the request it answers. Payload arrives as a JsonElement when
    /// deserialized.
    /// </summary>
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("errorCode")] public int ErrorCode { get; set; }
    [JsonPropertyName("payload")] public object? Payload { get; set; }
}

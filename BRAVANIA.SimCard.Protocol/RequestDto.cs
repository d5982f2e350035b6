/*
 * Holds the three fields of one request line that SimCardClient serializes and sends.
 */
namespace BRAVANIA.SimCard.Protocol;

/// <summary>
/// 请求 DTO（内部使用）
/// </summary>
internal sealed class RequestDto
{
    public string requestId { get; set; } = "";
    public string command { get; set; } = "";
    public object? payload { get; set; }
}

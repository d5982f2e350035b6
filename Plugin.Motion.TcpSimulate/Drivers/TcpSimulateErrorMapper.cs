using BRAVANIA.Motion.AdapterSupport;
using BRAVANIA.Motion.Enums;

namespace Plugin.Motion.TcpSimulate.Drivers;

/// <summary>
/// TCP 模擬器錯誤碼映射表(內建)。
/// </summary>
internal sealed class TcpSimulateErrorMapper : MotionErrorMapperBase
{
    /// <summary>
    /// Identifies which vendor's codes this mapper translates.
    /// </summary>
    public override string Vendor => "TcpSimulate";

    /// <inheritdoc />
    public override MotionErrorCode Map(int rawCode)
    {
        // Two raw codes, -2002 and -2003, both collapse to ProtocolError, so the caller cannot
        // tell them apart; any code not listed, including positive values, maps to Unknown.
        return rawCode switch
        {
            0 => MotionErrorCode.Ok,
            -1001 => MotionErrorCode.DriverNotReady,
            -1002 => MotionErrorCode.CommTimeout,
            -2001 => MotionErrorCode.NotConnected,
            -2002 => MotionErrorCode.ProtocolError,
            -2003 => MotionErrorCode.ProtocolError,
            -3001 => MotionErrorCode.HardLimitHit,
            -4001 => MotionErrorCode.MotionTimeout,
            _ => MotionErrorCode.Unknown
        };
    }
}

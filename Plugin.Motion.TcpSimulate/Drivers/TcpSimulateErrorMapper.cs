/*
 * Translates raw simulator card error codes into the motion layer's error enumeration, using a
 * stateless switch over the SimCardErrors constants.
 */
using BRAVANIA.Motion.AdapterSupport;
using BRAVANIA.Motion.Enums;
using BRAVANIA.SimCard.Protocol;

namespace Plugin.Motion.TcpSimulate.Drivers;

/// <summary>
/// TCP 模擬器錯誤碼映射表(內建)。
/// </summary>
internal sealed class TcpSimulateErrorMapper : MotionErrorMapperBase
{
    /// <summary>
    /// Fixed vendor name reported by this mapper.
    /// </summary>
    public override string Vendor => "TcpSimulate";

    /// <inheritdoc />
    public override MotionErrorCode Map(int rawCode)
    {
        // Several codes can share one result, as InvalidIndex and InvalidParameter both give
        // ProtocolError; any unlisted code falls to Unknown instead of throwing.
        return rawCode switch
        {
            SimCardErrors.Success => MotionErrorCode.Ok,
            SimCardErrors.CardNotPowered => MotionErrorCode.DriverNotReady,
            SimCardErrors.CardNotConnected => MotionErrorCode.CommTimeout,
            SimCardErrors.InvalidAxis => MotionErrorCode.NotConnected,
            SimCardErrors.InvalidIndex => MotionErrorCode.ProtocolError,
            SimCardErrors.InvalidParameter => MotionErrorCode.ProtocolError,
            SimCardErrors.MotionFailed => MotionErrorCode.HardLimitHit,
            SimCardErrors.NotSupported => MotionErrorCode.MotionTimeout,
            _ => MotionErrorCode.Unknown
        };
    }
}

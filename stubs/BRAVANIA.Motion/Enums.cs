// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
namespace BRAVANIA.Motion.Enums;

/// <summary>
/// 轴状态位
/// </summary>
[Flags]
public enum MotionStatus
{
    None = 0,
    ServoOn = 1,
    Moving = 2,
    Stopped = 4,
    Failed = 8,
    Alarm = 16,
    PositiveLimit = 32,
    NegativeLimit = 64,
    Limit = PositiveLimit | NegativeLimit,
    Negative = 128,
}

/// <summary>
/// 轴控制模式
/// </summary>
public enum MotionCtrlMode
{
    None = 0,
}

/// <summary>
/// 平台统一错误码
/// </summary>
public enum MotionErrorCode
{
    Ok,
    DriverNotReady,
    CommTimeout,
    NotConnected,
    ProtocolError,
    HardLimitHit,
    MotionTimeout,
    Unknown,
}

// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.Enums;
using BRAVANIA.Motion.Models;

namespace BRAVANIA.Motion.AdapterSupport;

/// <summary>
/// 厂商错误码映射基类
/// </summary>
public abstract class MotionErrorMapperBase : IMotionErrorMapper
{
    public abstract string Vendor { get; }
    public abstract MotionErrorCode Map(int rawCode);
}

/// <summary>
/// 模拟量原始值与物理值换算；无配置时原样返回
/// </summary>
public static class AnalogScaler
{
    public static double RawToPhysical(double raw, AnalogChannelCfg? cfg)
        => cfg == null ? raw : raw * cfg.Scale + cfg.Offset;

    public static double PhysicalToRaw(double value, AnalogChannelCfg? cfg)
        => cfg == null ? value : (value - cfg.Offset) / cfg.Scale;
}

/// <summary>
/// 板卡状态回读辅助
/// </summary>
public static class MotionCardStateRefresher
{
    /// <summary>
    /// For an axis in range, has the card read its state again.
    /// </summary>
    public static void RefreshOne(IMotionCard card, int axisNo)
    {
        if (axisNo >= 0 && axisNo < card.AxisCount) card.RefreshAxes();
    }
}

// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
using System.Diagnostics;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.Enums;

namespace BRAVANIA.Motion.Models;

/// <summary>
/// 轴参数
/// </summary>
public sealed class AxisParam
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public double PulsePerMm { get; set; }
    public double StartingVelocity { get; set; }
    public double MaxVelocityMmPerSec { get; set; }
    public double AccelerationMmPerSec2 { get; set; }
    public double DecelerationMmPerSec2 { get; set; }
}

/// <summary>
/// IO 通道参数
/// </summary>
public sealed class ChannelParam
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// 模拟量通道换算：物理值 = 原始值 × Scale + Offset
/// </summary>
public sealed class AnalogChannelCfg
{
    public double Scale { get; set; } = 1;
    public double Offset { get; set; }
}

/// <summary>
/// 运动曲线：按时间顺序的 (时间 s, 位置 mm, 速度 mm/s) 采样
/// </summary>
public sealed class MotionCurveData
{
    public List<(double TimeSec, double PositionMm, double SpeedMmPerSec)> Samples { get; init; } = [];
}

/// <summary>
/// 轴运行时状态
/// </summary>
public sealed class AxisState : IAxis
{
    private const int MaxCurveSamples = 500;
    private readonly List<(double TimeSec, double PositionMm, double SpeedMmPerSec)> _curve = [];
    private double _speed;
    private double _speedTime;

    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public AxisParam Param { get; set; } = new();
    public double PositionMm { get; set; }
    public double TargetPositionMm { get; set; }
    public double MaxVelocityMmPerSec { get; set; }
    public double AccelerationMmPerSec2 { get; set; }
    public bool IsServoOn { get; set; }
    public bool IsMoving { get; set; }
    public MotionStatus Status { get; set; }

    /// <summary>
    /// Setting the speed derives the acceleration from the change since the previous setting and,
    /// unless the axis was and stays at rest, samples the curve at the current position.
    /// </summary>
    public double SpeedMmPerSec
    {
        get => _speed;
        set
        {
            var now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            if (_speedTime > 0 && now > _speedTime)
                AccelerationMmPerSec2 = (value - _speed) / (now - _speedTime);
            if (_speed != 0 || value != 0)
            {
                lock (_curve)
                {
                    _curve.Add((now, PositionMm, value));
                    if (_curve.Count > MaxCurveSamples) _curve.RemoveAt(0);
                }
            }
            _speed = value;
            _speedTime = now;
        }
    }

    /// <summary>
    /// A copy, since the polling timer keeps adding samples while a caller reads.
    /// </summary>
    public MotionCurveData MotionCurve
    {
        get { lock (_curve) { return new MotionCurveData { Samples = [.. _curve] }; } }
    }

    public void ResetMotion()
    {
        IsMoving = false;
        _speed = 0;
        AccelerationMmPerSec2 = 0;
    }

    public void ResetPosition(double position)
    {
        PositionMm = position;
        TargetPositionMm = position;
        IsMoving = false;
        lock (_curve) { _curve.Clear(); }
    }
}

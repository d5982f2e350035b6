// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
namespace BRAVANIA.Motion.Requests;

/// <summary>
/// 速度参数；加减速度为 null 时由板卡决定
/// </summary>
public sealed class VelocityProfile
{
    public double MaxVelocity { get; set; }
    public double? Acceleration { get; set; }
    public double? Deceleration { get; set; }
}

/// <summary>
/// 直线插补请求
/// </summary>
public sealed class LineMoveRequest
{
    public IReadOnlyList<int> Axes { get; set; } = [];
    public IReadOnlyList<double> TargetPositions { get; set; } = [];
    public VelocityProfile Velocity { get; set; } = new();
}

/// <summary>
/// 多轴点位运动请求；相对运动时 TargetPositions 为位移量
/// </summary>
public sealed class MultiAxisMoveRequest
{
    public IReadOnlyList<int> Axes { get; set; } = [];
    public IReadOnlyList<double> TargetPositions { get; set; } = [];
    public VelocityProfile Velocity { get; set; } = new();
}

/// <summary>
/// 圆弧插补请求
/// </summary>
public sealed class ArcMoveRequest
{
    public int AxisX { get; set; }
    public int AxisY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public bool Clockwise { get; set; }
    public VelocityProfile Velocity { get; set; } = new();
}

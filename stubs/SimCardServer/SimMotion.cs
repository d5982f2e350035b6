// Replaces the separate simulation server (not in this repo): the axes and their motion profiles.
namespace BRAVANIA.SimCard.Server;

/// <summary>
/// 仿真轴状态；Motion 不为空即在运动
/// </summary>
internal sealed class SimAxis
{
    public double Position;
    public double Target;
    public double Speed;
    public bool ServoOn;
    public bool Negative;
    public bool Failed;
    public SimMotion? Motion;
}

/// <summary>
/// 一段运动：沿路径（路径长度 → 各轴位置）按梯形速度曲线前进。
/// 加减速度不大于 0 时视为瞬时；路径长度为无穷大时（JOG）一直匀速运行直到被停止。
/// </summary>
internal sealed class SimMotion
{
    private const double SlopeStep = 1e-6;
    private readonly Func<double, double[]> _path;
    private readonly double[] _ends;
    private readonly double _length, _peak, _acceleration, _deceleration;
    private readonly double _accelerationTime, _cruiseTime, _decelerationTime;

    public SimMotion(int[] axisNos, double[] ends, double length, Func<double, double[]> path,
        double velocity, double acceleration, double deceleration)
    {
        AxisNos = axisNos;
        _ends = ends;
        _length = length;
        _path = path;
        _acceleration = acceleration;
        _deceleration = deceleration;
        // A path too short to reach the velocity peaks lower (triangular profile).
        var inverse = (acceleration > 0 ? 1 / acceleration : 0) + (deceleration > 0 ? 1 / deceleration : 0);
        _peak = inverse > 0 ? Math.Min(velocity, Math.Sqrt(2 * length / inverse)) : velocity;
        _accelerationTime = acceleration > 0 ? _peak / acceleration : 0;
        _decelerationTime = deceleration > 0 ? _peak / deceleration : 0;
        _cruiseTime = length > 0 ? (length - _peak * (_accelerationTime + _decelerationTime) / 2) / _peak : 0;
    }

    public int[] AxisNos { get; }
    public double StartTime { get; set; }
    /// <summary>The motion that follows when this one ends, e.g. homing's run to the offset.</summary>
    public SimMotion? Then { get; set; }

    private double Duration => _accelerationTime + _cruiseTime + _decelerationTime;

    /// <summary>Distance along the path and path speed, t seconds after the start.</summary>
    private (double Distance, double Speed) At(double t)
    {
        if (t < _accelerationTime) return (_acceleration * t * t / 2, _acceleration * t);
        var distance = _peak * _accelerationTime / 2;
        t -= _accelerationTime;
        if (t < _cruiseTime) return (distance + _peak * t, _peak);
        distance += _peak * _cruiseTime;
        t -= _cruiseTime;
        return (distance + _peak * t - _deceleration * t * t / 2, _peak - _deceleration * t);
    }

    /// <summary>
    /// Moves the axes that still follow this motion to where it is at <paramref name="now"/>; at
    /// the end they stand exactly at the targets and hand over to <see cref="Then"/>.
    /// </summary>
    public void Apply(SimAxis[] axes, double now)
    {
        var done = now - StartTime >= Duration;
        var (distance, speed) = done ? (_length, 0) : At(now - StartTime);
        var positions = done ? _ends : _path(distance);
        var ahead = done ? _ends : _path(distance + SlopeStep);
        for (var i = 0; i < AxisNos.Length; i++)
        {
            if (AxisNos[i] >= axes.Length || axes[AxisNos[i]].Motion != this) continue;
            var axis = axes[AxisNos[i]];
            var slope = (ahead[i] - positions[i]) / SlopeStep;
            axis.Position = positions[i];
            axis.Target = _ends[i];
            axis.Speed = Math.Abs(slope) * speed;
            axis.Negative = slope < 0;
            if (done) axis.Motion = Then;
        }
        if (done && Then != null)
        {
            Then.StartTime = StartTime + Duration;
            Then.Apply(axes, now);
        }
    }
}

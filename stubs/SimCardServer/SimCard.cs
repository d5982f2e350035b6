// Replaces the separate simulation server (not in this repo): the state of one card and its commands.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using BRAVANIA.Motion.Enums;
using BRAVANIA.SimCard.Protocol;

namespace BRAVANIA.SimCard.Server;

/// <summary>
/// 一块仿真卡：上电状态、IO、轴与运动；运动按请求到达时经过的时间推进。
/// </summary>
public sealed class SimCard
{
    private const double HomePosition = 0;
    private const double JogTargetDistance = 1000000;
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private SimAxis[] _axes = NewAxes(16);
    private bool[] _diValues = new bool[150];
    private bool[] _doValues = new bool[150];
    private double[] _aiValues = new double[32];
    private double[] _aoValues = new double[32];

    public bool IsPowered { get; private set; } = true;

    /// <summary>The last configureCard payload, with its name maps.</summary>
    public SimCardConfigurePayload? Configuration { get; private set; }

    private sealed class Fault(int code) : Exception
    {
        public int Code { get; } = code;
    }

    private static SimAxis[] NewAxes(int count) => Enumerable.Range(0, count).Select(_ => new SimAxis()).ToArray();

    /// <summary>Answers one request line; the reply carries the request's requestId.</summary>
    public SimCardResponse Handle(string line)
    {
        var response = new SimCardResponse();
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            response.RequestId = root.TryGetProperty("requestId", out var id) ? id.GetString() : null;
            var command = root.TryGetProperty("command", out var name) ? name.GetString() : null;
            var payload = root.TryGetProperty("payload", out var element) ? element.Clone() : default;
            lock (_lock)
            {
                Advance();
                response.Payload = Dispatch(command, payload);
            }
            response.Success = true;
        }
        catch (Fault fault)
        {
            response.ErrorCode = fault.Code;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            response.ErrorCode = SimCardErrors.InvalidParameter;
        }
        catch (Exception)
        {
            response.ErrorCode = SimCardErrors.InternalError;
        }
        return response;
    }

    private object? Dispatch(string? command, JsonElement payload)
    {
        if (!IsPowered && command is not (SimCardCommands.Hello or SimCardCommands.GetStatus or SimCardCommands.ConfigureCard))
            throw new Fault(SimCardErrors.CardNotPowered);

        switch (command)
        {
            case SimCardCommands.Hello:
                return null;
            case SimCardCommands.GetStatus:
                return Status();
            case SimCardCommands.ConfigureCard:
                Configure(Parse<SimCardConfigurePayload>(payload));
                return null;
            case SimCardCommands.SetDo:
                var setDo = Parse<SimSetDoPayload>(payload);
                _doValues[Channel(setDo.Index, _doValues.Length)] = setDo.Value;
                return null;
            case SimCardCommands.SetAo:
                var setAo = Parse<SimSetAoPayload>(payload);
                _aoValues[Channel(setAo.Channel, _aoValues.Length)] = setAo.Value;
                return null;
            case SimCardCommands.SetServo:
                var servo = Parse<SimSetServoPayload>(payload);
                var servoAxis = Axis(servo.AxisNo);
                servoAxis.ServoOn = servo.Enabled;
                // A drive without servo cannot hold a motion.
                if (!servo.Enabled) StopAxis(servoAxis);
                return null;
            case SimCardCommands.MoveAbs or SimCardCommands.MoveRel or SimCardCommands.Jog:
                var move = Parse<SimMovePayload>(payload);
                var axis = MovableAxis(move.AxisNo, move.Velocity);
                var (start, direction) = (axis.Position, move.Direction >= 0 ? 1 : -1);
                Start(command switch
                {
                    SimCardCommands.MoveAbs => Line([move.AxisNo], [start], [move.Position], move.Velocity, move.Acceleration, move.Deceleration),
                    SimCardCommands.MoveRel => Line([move.AxisNo], [start], [start + move.Distance], move.Velocity, move.Acceleration, move.Deceleration),
                    _ => new SimMotion([move.AxisNo], [start + direction * JogTargetDistance], double.PositiveInfinity,
                        s => [start + direction * s], move.Velocity, move.Acceleration, move.Deceleration),
                });
                return null;
            case SimCardCommands.Home:
                var home = Parse<SimHomePayload>(payload);
                var homeAxis = MovableAxis(home.AxisNo, home.Velocity);
                var homing = Line([home.AxisNo], [homeAxis.Position], [HomePosition], home.Velocity, home.Acceleration, home.Deceleration);
                homing.Then = Line([home.AxisNo], [HomePosition], [home.Offset], home.Velocity, home.Acceleration, home.Deceleration);
                Start(homing);
                return null;
            case SimCardCommands.MoveLinear:
                var linear = Parse<SimLinearMovePayload>(payload);
                foreach (var axisNo in linear.AxisNos) MovableAxis(axisNo, linear.Velocity);
                if (linear.AxisNos.Length != linear.Targets.Length) throw new Fault(SimCardErrors.InvalidParameter);
                Start(Line(linear.AxisNos, linear.AxisNos.Select(n => _axes[n].Position).ToArray(), linear.Targets,
                    linear.Velocity, linear.Acceleration, linear.Deceleration));
                return null;
            case SimCardCommands.MoveArc:
                Start(Arc(Parse<SimArcMovePayload>(payload)));
                return null;
            case SimCardCommands.Stop or SimCardCommands.EStop:
                // Both carry only the axis number, as clearAlarm does.
                var stopAxis = Axis(Parse<SimClearAlarmPayload>(payload).AxisNo);
                StopAxis(stopAxis);
                if (command == SimCardCommands.EStop) stopAxis.Failed = true;
                return null;
            case SimCardCommands.ClearAlarm:
                Axis(Parse<SimClearAlarmPayload>(payload).AxisNo).Failed = false;
                return null;
            case SimCardCommands.SetPosition:
                var setPosition = Parse<SimSetPositionPayload>(payload);
                var positionAxis = Axis(setPosition.AxisNo);
                StopAxis(positionAxis);
                positionAxis.Position = positionAxis.Target = setPosition.Position;
                return null;
            default:
                throw new Fault(SimCardErrors.NotSupported);
        }
    }

    private static T Parse<T>(JsonElement payload)
        => payload.ValueKind == JsonValueKind.Object
            ? payload.Deserialize<T>(PayloadOptions)!
            : throw new Fault(SimCardErrors.InvalidParameter);

    private static int Channel(int index, int count)
        => index >= 0 && index < count ? index : throw new Fault(SimCardErrors.InvalidIndex);

    private SimAxis Axis(int axisNo)
        => axisNo >= 0 && axisNo < _axes.Length ? _axes[axisNo] : throw new Fault(SimCardErrors.InvalidAxis);

    private SimAxis MovableAxis(int axisNo, double velocity)
    {
        var axis = Axis(axisNo);
        if (!axis.ServoOn) throw new Fault(SimCardErrors.MotionFailed);
        if (velocity <= 0) throw new Fault(SimCardErrors.InvalidParameter);
        return axis;
    }

    private SimCardStatusPayload Status() => new()
    {
        IsPowered = IsPowered,
        IsConnected = true,
        AxisCount = _axes.Length,
        DiCount = _diValues.Length,
        DoCount = _doValues.Length,
        AdCount = _aiValues.Length,
        DaCount = _aoValues.Length,
        DiValues = [.. _diValues],
        DoValues = [.. _doValues],
        AdValues = [.. _aiValues],
        DaValues = [.. _aoValues],
        Axes = _axes.Select((axis, i) => new SimAxisState
        {
            AxisNo = i,
            PositionMm = axis.Position,
            TargetPositionMm = axis.Target,
            SpeedMmPerSec = axis.Speed,
            IsServoOn = axis.ServoOn,
            IsMoving = axis.Motion != null,
            Status = (int)((axis.ServoOn ? MotionStatus.ServoOn : MotionStatus.None)
                           | (axis.Motion != null ? MotionStatus.Moving : MotionStatus.Stopped)
                           | (axis.Motion != null && axis.Negative ? MotionStatus.Negative : MotionStatus.None)
                           | (axis.Failed ? MotionStatus.Failed : MotionStatus.None)),
        }).ToArray(),
    };

    private void Configure(SimCardConfigurePayload config)
    {
        if (config.AxisCount > 0)
        {
            var axes = NewAxes(config.AxisCount);
            Array.Copy(_axes, axes, Math.Min(_axes.Length, axes.Length));
            _axes = axes;
        }
        if (config.DiCount > 0) Array.Resize(ref _diValues, config.DiCount);
        if (config.DoCount > 0) Array.Resize(ref _doValues, config.DoCount);
        if (config.AdCount > 0) Array.Resize(ref _aiValues, config.AdCount);
        if (config.DaCount > 0) Array.Resize(ref _aoValues, config.DaCount);
        Configuration = config;
        Console.WriteLine($"configureCard: {_axes.Length} axes [{Names(config.AxisNames)}], DI {_diValues.Length} [{Names(config.DiNames)}], " +
                          $"DO {_doValues.Length} [{Names(config.DoNames)}], AI {_aiValues.Length} [{Names(config.AiNames)}], AO {_aoValues.Length} [{Names(config.AoNames)}]");
    }

    private static string Names(Dictionary<int, string>? names)
        => names == null ? "" : string.Join(", ", names.Select(pair => $"{pair.Key}={pair.Value}"));

    /// <summary>A straight path from the starts to the ends, all axes arriving together.</summary>
    private static SimMotion Line(int[] axisNos, double[] starts, double[] ends, double velocity, double acceleration, double deceleration)
    {
        var deltas = ends.Select((end, i) => end - starts[i]).ToArray();
        var length = Math.Sqrt(deltas.Sum(delta => delta * delta));
        return new SimMotion(axisNos, ends, length, s => starts.Select((start, i) => start + deltas[i] * s / length).ToArray(),
            velocity, acceleration, deceleration);
    }

    /// <summary>From the axes' positions around the center to the end point, at the path velocity.</summary>
    private SimMotion Arc(SimArcMovePayload arc)
    {
        var x = MovableAxis(arc.AxisX, arc.Velocity);
        var y = MovableAxis(arc.AxisY, arc.Velocity);
        var radius = Math.Sqrt(Math.Pow(x.Position - arc.CenterX, 2) + Math.Pow(y.Position - arc.CenterY, 2));
        var startAngle = Math.Atan2(y.Position - arc.CenterY, x.Position - arc.CenterX);
        var endAngle = Math.Atan2(arc.EndY - arc.CenterY, arc.EndX - arc.CenterX);
        var sign = arc.Clockwise ? -1 : 1;
        // The sweep runs in the arc's direction; an end equal to the start makes a full circle.
        var sweep = ((sign * (endAngle - startAngle)) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        if (sweep < 1e-9) sweep = 2 * Math.PI;
        return new SimMotion([arc.AxisX, arc.AxisY], [arc.EndX, arc.EndY], radius * sweep,
            s => [arc.CenterX + radius * Math.Cos(startAngle + sign * s / radius), arc.CenterY + radius * Math.Sin(startAngle + sign * s / radius)],
            arc.Velocity, arc.Acceleration, arc.Deceleration);
    }

    private void Start(SimMotion motion)
    {
        motion.StartTime = _clock.Elapsed.TotalSeconds;
        foreach (var axisNo in motion.AxisNos)
        {
            _axes[axisNo].Motion = motion;
            _axes[axisNo].Failed = false;
        }
        motion.Apply(_axes, motion.StartTime);
    }

    private static void StopAxis(SimAxis axis)
    {
        axis.Motion = null;
        axis.Speed = 0;
        axis.Target = axis.Position;
    }

    private void Advance()
    {
        var now = _clock.Elapsed.TotalSeconds;
        foreach (var motion in _axes.Select(axis => axis.Motion).OfType<SimMotion>().Distinct().ToList())
            motion.Apply(_axes, now);
    }

    /// <summary>
    /// One line of the operator panel: power 0|1, di &lt;index&gt; 0|1, ai &lt;channel&gt; &lt;raw value&gt;.
    /// </summary>
    public string Operate(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_lock)
        {
            switch (words)
            {
                case ["power", "0" or "1"]:
                    IsPowered = words[1] == "1";
                    return $"power {words[1]}";
                case ["di", var index, "0" or "1"] when int.TryParse(index, out var di) && di >= 0 && di < _diValues.Length:
                    _diValues[di] = words[2] == "1";
                    return $"DI[{di}] = {words[2]}";
                case ["ai", var channel, var raw] when int.TryParse(channel, out var ai) && ai >= 0 && ai < _aiValues.Length
                                                      && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
                    _aiValues[ai] = value;
                    return $"AI[{ai}] = {value.ToString(CultureInfo.InvariantCulture)}";
                default:
                    return "usage: power 0|1 | di <index> 0|1 | ai <channel> <raw value>";
            }
        }
    }
}

/*
 * Defines the JSON shapes exchanged with the simulator: a status payload for a card and its axes,
 * request payloads for I/O, servo, homing, single-axis and interpolated motion and card
 * configuration, and the command strings a request carries. Every property has an explicit
 * JsonPropertyName, so the wire names stay fixed despite the client's null naming policy. The
 * classes are settable data holders with no validation. The client's options set no ignore
 * condition, so properties left at their defaults are still written as 0, false or null.
 */
using System.Text.Json.Serialization;

namespace BRAVANIA.SimCard.Protocol;

/// <summary>
/// 板卡状态的 payload
/// </summary>
public sealed class SimCardStatusPayload
{
    [JsonPropertyName("cardId")] public int CardId { get; set; }
    [JsonPropertyName("isPowered")] public bool IsPowered { get; set; }
    [JsonPropertyName("isConnected")] public bool IsConnected { get; set; }
    /// <summary>
    /// The counts are taken from the JSON as they stand; nothing here checks them against the
    /// lengths of the value arrays or Axes.
    /// </summary>
    [JsonPropertyName("axisCount")] public int AxisCount { get; set; }
    [JsonPropertyName("diCount")] public int DiCount { get; set; }
    [JsonPropertyName("doCount")] public int DoCount { get; set; }
    [JsonPropertyName("adCount")] public int AdCount { get; set; }
    [JsonPropertyName("daCount")] public int DaCount { get; set; }
    /// <summary>
    /// The value arrays are nullable and stay null when the JSON omits them or sends null, so
    /// readers must check before indexing.
    /// </summary>
    [JsonPropertyName("diValues")] public bool[]? DiValues { get; set; }
    [JsonPropertyName("doValues")] public bool[]? DoValues { get; set; }
    [JsonPropertyName("adValues")] public double[]? AdValues { get; set; }
    [JsonPropertyName("daValues")] public double[]? DaValues { get; set; }
    /// <summary>
    /// Both the array and its elements are nullable, so a null entry in the JSON array deserializes
    /// as a null slot.
    /// </summary>
    [JsonPropertyName("axes")] public SimAxisState?[]? Axes { get; set; }
}

/// <summary>
/// 单轴状态
/// </summary>
public sealed class SimAxisState
{
    /// <summary>
    /// Status holds MotionStatus bits as an int.
    /// </summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }
    /// <summary>
    /// These doubles are read exactly as sent; no conversion happens in this class.
    /// </summary>
    [JsonPropertyName("positionMm")] public double PositionMm { get; set; }
    [JsonPropertyName("targetPositionMm")] public double TargetPositionMm { get; set; }
    [JsonPropertyName("speedMmPerSec")] public double SpeedMmPerSec { get; set; }
    [JsonPropertyName("isServoOn")] public bool IsServoOn { get; set; }
    [JsonPropertyName("isMoving")] public bool IsMoving { get; set; }
    [JsonPropertyName("status")] public int Status { get; set; }
}

/// <summary>
/// 单轴运动请求的 payload（绝对 / 相对 / JOG）
/// </summary>
public sealed class SimMovePayload
{
    /// <summary>
    /// Position is used by moveAbs, Distance by moveRel and Direction (1 or -1) by jog.
    /// </summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }
    /// <summary>
    /// Every field is serialized on each request, so a moveAbs also sends distance and direction as
    /// 0 unless they are set.
    /// </summary>
    [JsonPropertyName("position")] public double Position { get; set; }
    [JsonPropertyName("distance")] public double Distance { get; set; }
    [JsonPropertyName("velocity")] public double Velocity { get; set; }
    [JsonPropertyName("direction")] public int Direction { get; set; }
    /// <summary>
    /// Acceleration and deceleration stay 0 unless set, and they are sent that way.
    /// </summary>
    [JsonPropertyName("acceleration")] public double Acceleration { get; set; }
    [JsonPropertyName("deceleration")] public double Deceleration { get; set; }
}

/// <summary>
/// 设置 DO 请求的 payload
/// </summary>
public sealed class SimSetDoPayload
{
    /// <summary>
    /// Digital outputs are addressed by an index key, while the analog output payload below uses a
    /// channel key.
    /// </summary>
    [JsonPropertyName("index")] public int Index { get; set; }
    [JsonPropertyName("value")] public bool Value { get; set; }
}

/// <summary>
/// 设置 AO 请求的 payload
/// </summary>
public sealed class SimSetAoPayload
{
    /// <summary>
    /// The key is channel rather than index, and the value is a double, so this JSON shape differs
    /// from the digital output one.
    /// </summary>
    [JsonPropertyName("channel")] public int Channel { get; set; }
    [JsonPropertyName("value")] public double Value { get; set; }
}

/// <summary>
/// 设置位置请求的 payload
/// </summary>
public sealed class SimSetPositionPayload
{
    /// <summary>
    /// Shares the axisNo and position keys with SimMovePayload but sends nothing else.
    /// </summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }
    [JsonPropertyName("position")] public double Position { get; set; }
}

/// <summary>
/// 伺服使能请求的 payload
/// </summary>
public sealed class SimSetServoPayload
{
    /// <summary>
    /// Enabled = false is still written explicitly, because default values are not omitted.
    /// </summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

/// <summary>
/// 配置板卡请求的 payload
/// </summary>
public sealed class SimCardConfigurePayload
{
    /// <summary>
    /// The count fields are always sent, so an unset count goes out as 0 and IsPowered as false.
    /// </summary>
    [JsonPropertyName("isPowered")] public bool IsPowered { get; set; }
    [JsonPropertyName("axisCount")] public int AxisCount { get; set; }
    [JsonPropertyName("diCount")] public int DiCount { get; set; }
    [JsonPropertyName("doCount")] public int DoCount { get; set; }
    [JsonPropertyName("adCount")] public int AdCount { get; set; }
    [JsonPropertyName("daCount")] public int DaCount { get; set; }
    /// <summary>
    /// System.Text.Json writes int dictionary keys as JSON property names, so a map of 0 to "X"
    /// goes out as {"0":"X"}; a null dictionary is written as null.
    /// </summary>
    [JsonPropertyName("axisNames")] public Dictionary<int, string>? AxisNames { get; set; }
    [JsonPropertyName("diNames")] public Dictionary<int, string>? DiNames { get; set; }
    [JsonPropertyName("doNames")] public Dictionary<int, string>? DoNames { get; set; }
    [JsonPropertyName("aiNames")] public Dictionary<int, string>? AiNames { get; set; }
    [JsonPropertyName("aoNames")] public Dictionary<int, string>? AoNames { get; set; }
}

/// <summary>
/// 回零请求的 payload
/// </summary>
public sealed class SimHomePayload
{
    /// <summary>轴号</summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }

    /// <summary>回零模式</summary>
    [JsonPropertyName("mode")] public int Mode { get; set; }

    /// <summary>回零方向</summary>
    [JsonPropertyName("direction")] public int Direction { get; set; }

    /// <summary>回零速度</summary>
    [JsonPropertyName("velocity")] public double Velocity { get; set; }

    /// <summary>加速度</summary>
    [JsonPropertyName("acceleration")] public double Acceleration { get; set; }

    /// <summary>减速度</summary>
    [JsonPropertyName("deceleration")] public double Deceleration { get; set; }

    /// <summary>偏移量</summary>
    [JsonPropertyName("offset")] public double Offset { get; set; }
}

/// <summary>
/// 清除报警请求的 payload
/// </summary>
public sealed class SimClearAlarmPayload
{
    /// <summary>轴号</summary>
    [JsonPropertyName("axisNo")] public int AxisNo { get; set; }
}

/// <summary>
/// 握手请求的 payload
/// </summary>
public sealed class SimHelloPayload
{
    /// <summary>
    /// Both fields default to the same string, so a payload created without setting them still
    /// sends both.
    /// </summary>
    [JsonPropertyName("serverVersion")] public string ServerVersion { get; set; } = "1.1";
    [JsonPropertyName("protocolVersion")] public string ProtocolVersion { get; set; } = "1.1";
}

/// <summary>
/// 直线插补运动请求的 payload
/// </summary>
public sealed class SimLinearMovePayload
{
    /// <summary>参与插补的轴号数组</summary>
    [JsonPropertyName("axisNos")] public int[] AxisNos { get; set; } = [];

    /// <summary>各轴目标位置，与 axisNos 一一对应</summary>
    [JsonPropertyName("targets")] public double[] Targets { get; set; } = [];

    /// <summary>最大速度</summary>
    [JsonPropertyName("velocity")] public double Velocity { get; set; }

    /// <summary>加速度</summary>
    [JsonPropertyName("acceleration")] public double Acceleration { get; set; }

    /// <summary>减速度</summary>
    [JsonPropertyName("deceleration")] public double Deceleration { get; set; }
}

/// <summary>
/// 圆弧插补运动请求的 payload
/// </summary>
public sealed class SimArcMovePayload
{
    /// <summary>X 轴轴号</summary>
    [JsonPropertyName("axisX")] public int AxisX { get; set; }

    /// <summary>Y 轴轴号</summary>
    [JsonPropertyName("axisY")] public int AxisY { get; set; }

    /// <summary>终点 X 坐标</summary>
    [JsonPropertyName("endX")] public double EndX { get; set; }

    /// <summary>终点 Y 坐标</summary>
    [JsonPropertyName("endY")] public double EndY { get; set; }

    /// <summary>圆心 X</summary>
    [JsonPropertyName("centerX")] public double CenterX { get; set; }

    /// <summary>圆心 Y</summary>
    [JsonPropertyName("centerY")] public double CenterY { get; set; }

    /// <summary>true = 顺时针插补；false = 逆时针插补</summary>
    [JsonPropertyName("clockwise")] public bool Clockwise { get; set; }

    /// <summary>最大速度</summary>
    [JsonPropertyName("velocity")] public double Velocity { get; set; }

    /// <summary>加速度</summary>
    [JsonPropertyName("acceleration")] public double Acceleration { get; set; }

    /// <summary>减速度</summary>
    [JsonPropertyName("deceleration")] public double Deceleration { get; set; }
}

/// <summary>
/// 请求/响应命令名称
/// </summary>
public static class SimCardCommands
{
    /// <summary>
    /// Send writes these strings unchanged into each request's command field, so their exact
    /// camelCase spelling is part of the wire format.
    /// </summary>
    public const string Hello = "hello";
    public const string GetStatus = "getStatus";
    public const string ConfigureCard = "configureCard";
    public const string GetDi = "getDi";
    public const string SetDo = "setDo";
    public const string GetDo = "getDo";
    public const string GetAi = "getAi";
    public const string SetAo = "setAo";
    public const string GetAo = "getAo";
    public const string GetAxisState = "getAxisState";
    public const string SetServo = "setServo";
    public const string MoveAbs = "moveAbs";
    public const string MoveRel = "moveRel";
    public const string Jog = "jog";
    public const string Home = "home";
    /// <summary>
    /// Stop and EStop have no payload class here; Send's payload argument defaults to null, which
    /// is serialized as "payload": null.
    /// </summary>
    public const string Stop = "stop";
    public const string EStop = "eStop";
    public const string ClearAlarm = "clearAlarm";
    public const string SetPosition = "setPosition";
    /// <summary>
    /// MoveLinear and MoveArc match SimLinearMovePayload and SimArcMovePayload by name only;
    /// nothing here enforces which payload goes with which command, because the caller passes both
    /// to Send.
    /// </summary>
    public const string MoveLinear = "moveLinear";
    public const string MoveArc = "moveArc";
}

// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
using BRAVANIA.Motion.Enums;
using BRAVANIA.Motion.Models;
using BRAVANIA.Motion.Requests;

namespace BRAVANIA.Motion.Abstractions;

public interface IAxis { }
public interface IDiPort { }
public interface IDoPort { }
public interface IAdPort { }
public interface IDaPort { }

/// <summary>
/// 厂商错误码到平台错误码的映射
/// </summary>
public interface IMotionErrorMapper
{
    string Vendor { get; }
    MotionErrorCode Map(int rawCode);
}

/// <summary>
/// 运动控制卡；返回值 0 为成功，其余为厂商错误码
/// </summary>
public interface IMotionCard : IDisposable
{
    string Key { get; set; }
    string Name { get; set; }
    int CardId { get; }
    int AxisCount { get; }
    int DiCount { get; }
    int DoCount { get; }
    int AdCount { get; }
    int DaCount { get; }
    bool IsInitialized { get; }
    IMotionErrorMapper ErrorMapper { get; }
    IReadOnlyList<IAxis> Axes { get; }
    IReadOnlyList<IDiPort> DiPorts { get; }
    IReadOnlyList<IDoPort> DoPorts { get; }
    IReadOnlyList<IAdPort> AdPorts { get; }
    IReadOnlyList<IDaPort> DaPorts { get; }

    int Initialize();
    int Close();
    int GetStatus();

    void ApplyAxisParams(IReadOnlyList<AxisParam> axisParams);
    void SetAxisParams(int axisNo, AxisParam param);
    AxisParam GetAxisParams(int axisNo);
    MotionCurveData GetMotionCurve(int axisNo);
    void RefreshAxes();
    /// <summary>仅回读单轴状态</summary>
    void RefreshAxis(int axisNo);

    int GetDi(int index, out int status);
    int GetDo(int index, out int status);
    int SetDo(int index, int status);
    int GetAd(int channel, out double value);
    int GetDa(int channel, out double value);
    int SetDa(int channel, double value);

    int GetPosition(int axisNo, out double position);
    int SetPosition(int axisNo, double position);
    int GetSpeed(int axisNo, out double speed);
    int GetAcceleration(int axisNo, out double acceleration);
    int GetAxisStatus(int axisNo, out int status);
    int GetAxisDone(int axisNo, out int status);
    int SetServo(int axisNo, int status);
    int GetServo(int axisNo, out int status);

    int AbsMove(int axisNo, double position, double startVelocity, double maxVelocity, double acceleration, double deceleration);
    int RelMove(int axisNo, double distance, double startVelocity, double maxVelocity, double acceleration, double deceleration);
    int JogMove(int axisNo, double startVelocity, double maxVelocity, double acceleration, double deceleration);
    int HomeMove(int axisNo, int mode, int direction, double velocity, double acceleration, double deceleration, double offsetMm);
    int AxisStop(int axisNo, double deceleration);
    int AxisEStop(int axisNo, double deceleration);
}

public interface IInterpolationMotionCard
{
    int LineMove(int coordinateSystem, LineMoveRequest request);
    int ArcMove(int coordinateSystem, ArcMoveRequest request);
}

public interface IMultiAxisPointMotionCard
{
    int MultiAxisAbsMove(MultiAxisMoveRequest request);
    int MultiAxisRelMove(MultiAxisMoveRequest request);
}

public interface ITorqueMotionCard
{
    int StartTorqueControl(int axisNo, int torqueRaw);
    int ChangeTorque(int axisNo, int torqueRaw);
    int GetTorque(int axisNo, out int torqueRaw);
}

public interface ICtrlModeMotionCard
{
    int SetControlMode(int axisNo, MotionCtrlMode mode);
    int GetControlMode(int axisNo, out MotionCtrlMode mode);
}

public interface INamedChannelMotionCard
{
    void ApplyChannelNames(IReadOnlyList<ChannelParam>? diChannels, IReadOnlyList<ChannelParam>? doChannels,
        IReadOnlyList<ChannelParam>? aiChannels, IReadOnlyList<ChannelParam>? aoChannels);
}

public interface IAnalogConfigurableCard
{
    void ApplyAnalogCfg(IReadOnlyList<AnalogChannelCfg>? adConfigs, IReadOnlyList<AnalogChannelCfg>? daConfigs);
}

public interface IAxisErrorClearMotionCard
{
    int ClearAxisError(int axisNo);
}

public interface IAxisStatusNormalizer
{
    MotionStatus NormalizeAxisStatus(int axisNo, int rawStatus);
}

/*
 * Drives a motion card whose real state lives on a separate simulation server reached over TCP, so
 * this class holds only a local cache of axes, digital IO and analog values. Initialize connects,
 * pushes counts and channel names to the server, reads one status snapshot, then starts a 20 ms
 * timer that keeps pulling fresh status. Command methods check the index and the power flag, send
 * one named command with a payload, and on a reply update the cached axis or channel right away,
 * so reads reflect it before the next poll. The next poll then overwrites it with the server's
 * view. Channel counts start from defaults and can be changed by axis params, channel names,
 * analog configs or positive counts in a status reply. Each change resizes the parallel arrays
 * under `_lock`. Torque control and non-default control modes are refused with a not-supported
 * code.
 */
using System.Text.Json;
using System.Threading;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Diagnostics;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.AdapterSupport;
using BRAVANIA.Motion.Enums;
using BRAVANIA.Motion.Models;
using BRAVANIA.Motion.Requests;
using BRAVANIA.SimCard.Protocol;

namespace Plugin.Motion.TcpSimulate.Drivers;

/// <summary>
/// TCP 仿真运动卡：本地适配器 + 独立仿真服务器。
/// 进程内不保存任何运动状态，轴 / IO 状态全部来自仿真服务器。
/// </summary>
public class TcpSimulateCard : IMotionCard, IInterpolationMotionCard, IMultiAxisPointMotionCard,
    ITorqueMotionCard, ICtrlModeMotionCard, INamedChannelMotionCard, IAnalogConfigurableCard,
    IAxisErrorClearMotionCard, IAxisStatusNormalizer
{
    // 仿真默认规模；可被 status 应答覆盖
    private const int DefaultAxisCount = 16;
    private const int DefaultDiCount = 150;
    private const int DefaultDoCount = 150;
    private const int DefaultAdCount = 32;
    private const int DefaultDaCount = 32;

    /// <summary>
    /// Guards the cached arrays and axis objects, which are touched both by caller threads and by
    /// the timer callback. It is also taken briefly to snapshot `_client`, so a concurrent Close
    /// cannot null it between the check and the use.
    /// </summary>
    private readonly object _lock = new();
    private readonly ILogService? _logger;
    private readonly int _cardId;
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Command failures and status-parse failures go through separate gates, so a run of repeated
    /// failures in one is tracked apart from the other. Each gate decides whether a failure is
    /// logged and reports a skipped count once the operation succeeds again.
    /// </summary>
    private readonly FailureLogGate _commandLogGate = new();
    private readonly FailureLogGate _parseLogGate = new();

    private SimCardClient? _client;
    private bool _initialized;
    /// <summary>
    /// Written by the status refresh, which may run on the timer thread, and read without the lock
    /// by every write command. It is false until the first good status reply. It drops back to
    /// false whenever the status request gets no reply or an unsuccessful one, which makes all
    /// write commands return CardNotPowered.
    /// </summary>
    private volatile bool _isPowered;
    /// <summary>
    /// Holds 0 or 1 and is switched only with Interlocked, so two refreshes never run at once.
    /// Overlapping timer ticks and RefreshAxes calls could otherwise both run.
    /// </summary>
    private int _statusRefreshInProgress;
    /// <summary>
    /// Used as both the timer's first delay and its period, giving about 50 status polls per
    /// second, each bounded by StatusTimeout.
    /// </summary>
    private const int SimTickMs = 20;
    private Timer? _simTimer;
    private int _axisCount = DefaultAxisCount;
    private int _diCount = DefaultDiCount;
    private int _doCount = DefaultDoCount;
    private int _adCount = DefaultAdCount;
    private int _daCount = DefaultDaCount;
    /// <summary>
    /// After EnsureAxisArrays, this array and the per-axis arrays `_homingAxes`,
    /// `_torqueControlAxes`, `_currentTorques` and `_controlModes` all share one length, indexed by
    /// axis number.
    /// </summary>
    private AxisState[] _axes = [];
    private bool[] _diValues = [];
    private bool[] _doValues = [];
    private double[] _adValues = [];
    /// <summary>
    /// Holds DA values in the server's raw units, not physical units; GetDa converts them back
    /// through the channel's config when read.
    /// </summary>
    private double[] _daRawValues = [];
    /// <summary>
    /// These four lists are kept only so their names can be resent to the server by
    /// SyncNamesToServer. They do not change how any value is read or written.
    /// </summary>
    private IReadOnlyList<ChannelParam> _diChannelParams = [];
    private IReadOnlyList<ChannelParam> _doChannelParams = [];
    private IReadOnlyList<ChannelParam> _aiChannelParams = [];
    private IReadOnlyList<ChannelParam> _aoChannelParams = [];
    /// <summary>
    /// May be shorter than the value arrays; any channel past its end is scaled with a null config.
    /// </summary>
    private AnalogChannelCfg?[] _adConfigs = [];
    private AnalogChannelCfg?[] _daConfigs = [];
    /// <summary>
    /// Set true only by HomeMove and cleared by every other motion command, SetPosition and Close.
    /// </summary>
    private bool[] _homingAxes = [];
    private bool[] _torqueControlAxes = [];
    private int[] _currentTorques = [];
    private MotionCtrlMode[] _controlModes = [];
    /// <summary>
    /// Supplies the Param and Name for axes created by EnsureAxisArrays; axes beyond its length get
    /// CreateDefaultAxisParam instead.
    /// </summary>
    private IReadOnlyList<AxisParam> _axisParams = [];
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Status polls use a much shorter timeout than commands, so a stuck poll holds the refresh
    /// flag for at most half a second instead of ten.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromMilliseconds(500);

    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int CardId => _cardId;
    public int AxisCount => _axisCount;
    public int DiCount => _diCount;
    public int DoCount => _doCount;
    public int AdCount => _adCount;
    public int DaCount => _daCount;
    public bool IsInitialized => _initialized;
    public IMotionErrorMapper ErrorMapper { get; } = new TcpSimulateErrorMapper();
    /// <summary>
    /// Returns the live array itself. A resize replaces `_axes` with a new array, so a list
    /// obtained earlier keeps pointing at the old axes.
    /// </summary>
    public IReadOnlyList<IAxis> Axes => _axes;
    /// <summary>
    /// No port objects are exposed; IO is reached only by index through GetDi, SetDo, GetAd and the
    /// other channel methods.
    /// </summary>
    public IReadOnlyList<IDiPort> DiPorts => [];
    public IReadOnlyList<IDoPort> DoPorts => [];
    public IReadOnlyList<IAdPort> AdPorts => [];
    public IReadOnlyList<IDaPort> DaPorts => [];

    /// <summary>
    /// Parses the address first, so a bad setting throws from the constructor before anything else
    /// happens. It then sizes the arrays to the defaults, so reads work by index even before
    /// Initialize.
    /// </summary>
    public TcpSimulateCard(ILogService logger, int cardId, string ipAddress)
    {
        _logger = logger;
        _cardId = cardId;
        ParseAddress(ipAddress, out _host, out _port);
        EnsureAxisArrays();
        EnsureIoArrays();
    }

    /// <summary>
    /// Splits at the last colon into host and port. For example, "sim-server:7000" gives host
    /// "sim-server" and port 7000. ":7000" fails because the colon is at index 0, "sim-server:"
    /// fails because the colon is last, and "sim-server:70000" fails the port range check.
    /// </summary>
    private static void ParseAddress(string ipAddress, out string host, out int port)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            throw new InvalidOperationException(
                "TcpSimulate 连接地址未配置；必须在 Motion 板卡配置中显式填写 IP 地址和端口，禁止使用默认回环地址。");
        }

        var normalized = ipAddress.Trim();
        var separator = normalized.LastIndexOf(':');
        // The test `separator <= 0` covers both a missing colon (-1) and an empty host before it
        // (0).
        if (separator <= 0 || separator == normalized.Length - 1)
        {
            throw new InvalidOperationException(
                $"TcpSimulate 连接地址格式无效：'{normalized}'；必须显式配置为 IP:端口。");
        }

        // The host is trimmed again so "sim-server :7000" still works. int.TryParse with default
        // styles also accepts spaces around the port, as in "sim-server: 7000".
        host = normalized[..separator].Trim();
        if (host.Length == 0 ||
            !int.TryParse(normalized[(separator + 1)..], out port) ||
            port is < 1 or > 65535)
        {
            throw new InvalidOperationException(
                $"TcpSimulate 连接地址格式无效：'{normalized}'；端口必须是 1 到 65535。");
        }
    }

    /// <summary>
    /// Returns 0 on success and -1 on any exception from connecting, the hello, the name sync or
    /// the first refresh. On failure the client is disposed and cleared, and `_initialized` stays
    /// false, so a later call starts from a fresh connection.
    /// </summary>
    public int Initialize()
    {
        _logger?.Info($"初始化 TCP 仿真板卡 {Name}，连接 {_host}:{_port}");
        try
        {
            ConnectAndStart();
            return 0;
        }
        catch (Exception ex)
        {
            _logger?.Error("TCP 仿真板卡初始化失败: " + ex.Message, ex);
            _client?.Dispose();
            _client = null;
            return -1;
        }
    }

    /// <summary>
    /// The order matters. The hello proves the link. Names and counts go out before the first
    /// status read, and that read fills `_isPowered` and the axis cache. Only then does the timer
    /// start and `_initialized` become true, and the timer ticks do nothing until that flag is set.
    /// </summary>
    private void ConnectAndStart()
    {
        _client = SimCardClient.Connect(_host, _port, ConnectTimeout);
        // Sent on the client directly rather than through SendCommand, so a failed hello throws
        // into Initialize instead of being turned into a null reply.
        _client.Send(SimCardCommands.Hello, null, CommandTimeout);
        lock (_lock) { EnsureAxisArrays(); EnsureIoArrays(); }

        SyncNamesToServer();
        RefreshStatusFromServer();

        // Callbacks run on thread-pool threads and can overlap if a poll takes longer than 20 ms;
        // the refresh flag makes the later one return at once.
        _simTimer = new Timer(SimulationTick, null, SimTickMs, SimTickMs);
        _initialized = true;
    }

    /// <summary>
    /// Gives every axis without a configured param 1000 pulses per mm and 100 mm/s top speed, the
    /// fallback velocity used by AbsMove and RelMove.
    /// </summary>
    private static AxisParam CreateDefaultAxisParam(int i) => new()
    {
        Index = i, Name = $"Axis{i}", PulsePerMm = 1000.0, StartingVelocity = 5.0,
        MaxVelocityMmPerSec = 100.0, AccelerationMmPerSec2 = 1000.0, DecelerationMmPerSec2 = 1000.0,
    };

    /// <summary>
    /// Keeps the leading elements and default-fills the rest; a negative size is treated as 0, and
    /// an equal size allocates nothing. For example, [a,b,c] resized to 2 gives [a,b], and resized
    /// to 5 gives [a,b,c,default,default].
    /// </summary>
    private static void ResizeArray<T>(ref T[] arr, int n)
    {
        if (n < 0) n = 0;
        if (arr.Length == n) return;
        var newArr = new T[n];
        Array.Copy(arr, newArr, Math.Min(arr.Length, n));
        arr = newArr;
    }

    /// <summary>
    /// Existing AxisState objects are carried over by reference for indices that survive, so their
    /// cached position and status persist across a resize. Callers hold `_lock`, except the
    /// constructor, which runs before any other thread can see the object.
    /// </summary>
    private void EnsureAxisArrays()
    {
        var n = _axisCount < 0 ? 0 : _axisCount;
        if (_axes.Length != n)
        {
            var newAxes = new AxisState[n];
            for (var i = 0; i < n; i++)
            {
                if (i < _axes.Length)
                    newAxes[i] = _axes[i];
                else
                {
                    var axisParam = i < _axisParams.Count ? _axisParams[i] : CreateDefaultAxisParam(i);
                    newAxes[i] = new AxisState { Index = i, Name = axisParam.Name, Param = axisParam };
                }
            }
            _axes = newAxes;
        }
        // The per-axis arrays are resized even when `_axes` kept its length, so all five arrays
        // stay the same size.
        ResizeArray(ref _homingAxes, n);
        ResizeArray(ref _torqueControlAxes, n);
        ResizeArray(ref _currentTorques, n);
        ResizeArray(ref _controlModes, n);
    }

    private void EnsureIoArrays()
    {
        ResizeArray(ref _diValues, _diCount);
        ResizeArray(ref _doValues, _doCount);
        ResizeArray(ref _adValues, _adCount);
        ResizeArray(ref _daRawValues, _daCount);
    }

    /// <summary>
    /// Does nothing when not initialized. Disposing the timer first stops further polls from being
    /// scheduled. The per-axis reset is local only, since no stop command is sent to the server,
    /// and the client is disposed afterwards.
    /// </summary>
    public int Close()
    {
        if (!_initialized) return 0;
        _logger?.Info("关闭 TCP 仿真板卡 " + Name);
        _simTimer?.Dispose();
        _simTimer = null;

        lock (_lock)
        {
            for (var i = 0; i < _axes.Length; i++)
            {
                _axes[i].ResetMotion();
                _homingAxes[i] = false;
                ClearTorqueControl(i);
            }
        }

        _client?.Dispose();
        _client = null;
        _initialized = false;
        return 0;
    }

    /// <summary>
    /// Reports -1 unless the card is initialized and the last status poll said the server is
    /// powered, and 0 otherwise.
    /// </summary>
    public int GetStatus()
        => !_initialized || !_isPowered ? -1 : 0;

    #region 通信

    /// <summary>
    /// Returns null when there is no client, the client is disconnected, or Send throws, for
    /// example on a timeout; callers turn null into CardNotConnected. A reply with Success false is
    /// still returned, so callers can pass on its ErrorCode.
    /// </summary>
    private SimCardResponse? SendCommand(string command, object? payload = null, TimeSpan? timeout = null)
    {
        SimCardClient? client;
        lock (_lock) { client = _client; }
        if (client == null || !client.Connected) return null;
        try
        {
            var resp = client.Send(command, payload, timeout ?? CommandTimeout);
            // The command name is the gate key, so a recovery message appears per command type
            // once that command succeeds again after logged failures.
            if (_commandLogGate.Recovered(out var skipped, command))
                _logger?.Info($"TCP 命令已恢复 [{command}]" + (skipped > 0 ? $"（其间抑制 {skipped} 条重复日志）" : ""));
            return resp;
        }
        catch (Exception ex)
        {
            if (_commandLogGate.ShouldLog(ex.Message, command))
                _logger?.Warn($"TCP 命令失败 [{command}]: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 向服务器回读一次运动状态与板卡规模快照（合并多通道一次读取）。
    /// 若上一次回读仍在进行，本次直接跳过，避免两轮重叠回读交错改写同一份轴缓存。
    /// </summary>
    private void RefreshStatusFromServer()
    {
        // Exchange stores 1 and returns the previous value; a previous 1 means another refresh is
        // running, so this one returns without touching the flag. The finally block below resets
        // it on every other path.
        if (Interlocked.Exchange(ref _statusRefreshInProgress, 1) == 1) return;
        try
        {
            // Resizes the arrays before sending, so counts changed by configuration calls take
            // effect even if this poll fails.
            lock (_lock) { EnsureAxisArrays(); EnsureIoArrays(); }
            var resp = SendCommand(SimCardCommands.GetStatus, null, StatusTimeout);
            // A poll that gets no reply or an unsuccessful reply marks the card unpowered. Write
            // commands are refused until a later poll succeeds.
            if (resp == null || !resp.Success)
            {
                _isPowered = false;
                return;
            }

            try
            {
                // Deserializes only when the payload arrived as a JsonElement; any other payload
                // type gives null and returns without changing the power flag or the cache.
                var status = resp.Payload is JsonElement element
                    ? JsonSerializer.Deserialize<SimCardStatusPayload>(element)
                    : null;
                if (status == null) return;

                lock (_lock)
                {
                    _isPowered = status.IsPowered;
                    // Counts are applied first, so the arrays already have the server's sizes when
                    // the values below are copied into them.
                    ApplyServerCounts(status);

                    // Copies only the overlap of the reply and the cache. A shorter reply leaves
                    // the tail unchanged, a longer one is truncated, and an empty or missing array
                    // leaves every cached value as it was.
                    if (status.DiValues is { Length: > 0 })
                        for (var i = 0; i < Math.Min(status.DiValues.Length, _diValues.Length); i++)
                            _diValues[i] = status.DiValues[i];
                    if (status.DoValues is { Length: > 0 })
                        for (var i = 0; i < Math.Min(status.DoValues.Length, _doValues.Length); i++)
                            _doValues[i] = status.DoValues[i];
                    if (status.AdValues is { Length: > 0 })
                        for (var i = 0; i < Math.Min(status.AdValues.Length, _adValues.Length); i++)
                            _adValues[i] = status.AdValues[i];
                    if (status.DaValues is { Length: > 0 })
                        for (var i = 0; i < Math.Min(status.DaValues.Length, _daRawValues.Length); i++)
                            _daRawValues[i] = status.DaValues[i];

                    // Entries whose AxisNo is out of range are skipped. Status is taken as the
                    // server's raw integer cast to MotionStatus, replacing any bits that command
                    // methods set locally since the last poll.
                    if (status.Axes != null)
                    {
                        foreach (var a in status.Axes)
                        {
                            if (a.AxisNo >= 0 && a.AxisNo < _axes.Length)
                            {
                                var ax = _axes[a.AxisNo];
                                ax.PositionMm = a.PositionMm;
                                ax.TargetPositionMm = a.TargetPositionMm;
                                ax.SpeedMmPerSec = a.SpeedMmPerSec;
                                ax.IsServoOn = a.IsServoOn;
                                ax.IsMoving = a.IsMoving;
                                ax.Status = (MotionStatus)a.Status;
                            }
                        }
                    }
                }

                // The parse gate uses a single empty key, because only this one kind of parse goes
                // through it.
                if (_parseLogGate.Recovered(out var skipped, ""))
                    _logger?.Info("状态响应解析已恢复" + (skipped > 0 ? $"（其间抑制 {skipped} 条重复日志）" : ""));
            }
            catch (Exception ex)
            {
                if (_parseLogGate.ShouldLog(ex.Message, ""))
                    _logger?.Warn("解析状态响应失败: " + ex.Message);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _statusRefreshInProgress, 0);
        }
    }

    /// <summary>
    /// Only positive counts are applied; a zero or negative count in the reply keeps the current
    /// value. Called from the refresh with `_lock` held, then the arrays are resized to match.
    /// </summary>
    private void ApplyServerCounts(SimCardStatusPayload payload)
    {
        if (payload.AxisCount > 0)
        {
            _axisCount = payload.AxisCount;
        }
        if (payload.DiCount > 0)
        {
            _diCount = payload.DiCount;
        }
        if (payload.DoCount > 0)
        {
            _doCount = payload.DoCount;
        }
        if (payload.AdCount > 0)
        {
            _adCount = payload.AdCount;
        }
        if (payload.DaCount > 0)
        {
            _daCount = payload.DaCount;
        }

        EnsureAxisArrays();
        EnsureIoArrays();
    }

    #endregion

    #region 仿真状态刷新（仿真在服务器；本地仅周期性回读）

    /// <summary>
    /// Each tick is a full status refresh. It is skipped until ConnectAndStart finishes and again
    /// after Close clears `_initialized`.
    /// </summary>
    private void SimulationTick(object? state)
    {
        if (!_initialized) return;
        RefreshStatusFromServer();
    }

    #endregion

    #region 参数配置

    /// <summary>
    /// A null list is treated as empty. A non-empty list sets the axis count to its length, growing
    /// or shrinking the arrays, for example from 16 axes to 4 for a four-entry list. A later status
    /// reply with a positive AxisCount sets the count again. Axes that remain get the new Param and
    /// Name by list position, and the names are then pushed to the server if connected.
    /// </summary>
    public void ApplyAxisParams(IReadOnlyList<AxisParam> axisParams)
    {
        _axisParams = axisParams ?? [];
        lock (_lock)
        {
            if (_axisParams.Count > 0) _axisCount = _axisParams.Count;
            EnsureAxisArrays();
            for (var i = 0; i < Math.Min(_axes.Length, _axisParams.Count); i++)
            {
                _axes[i].Param = _axisParams[i];
                _axes[i].Name = _axisParams[i].Name;
            }
        }
        SyncNamesToServer();
    }

    /// <summary>
    /// Updates only the local Param and Name of one axis; nothing is sent to the server. An
    /// out-of-range axis number is ignored silently.
    /// </summary>
    public void SetAxisParams(int axisNo, AxisParam param)
    {
        if (axisNo >= 0 && axisNo < _axisCount)
        {
            _axes[axisNo].Param = param;
            _axes[axisNo].Name = param.Name;
            _logger?.Debug($"[TcpSimulate] Axis[{axisNo}] 参数更新: 脉冲当量={param.PulsePerMm}, 最大速度={param.MaxVelocityMmPerSec}");
        }
    }

    /// <summary>
    /// An out-of-range axis gets a fresh default AxisParam rather than an error.
    /// </summary>
    public AxisParam GetAxisParams(int axisNo)
        => axisNo >= 0 && axisNo < _axisCount ? _axes[axisNo].Param : new AxisParam();

    /// <summary>
    /// Returns the axis's stored MotionCurve object, read under the lock; an out-of-range axis gets
    /// an empty one.
    /// </summary>
    public MotionCurveData GetMotionCurve(int axisNo)
    {
        if (axisNo < 0 || axisNo >= _axisCount) return new MotionCurveData();
        lock (_lock) { return _axes[axisNo].MotionCurve; }
    }

    /// <summary>
    /// Triggers the same full refresh as a timer tick. It returns without refreshing if a tick's
    /// refresh is already in progress.
    /// </summary>
    public void RefreshAxes()
    {
        RefreshStatusFromServer();
    }

    /// <summary>仅回读单轴状态（见 <see cref="IMotionCard.RefreshAxis"/>）。</summary>
    public void RefreshAxis(int axisNo) => MotionCardStateRefresher.RefreshOne(this, axisNo);

    #endregion

    #region AccData - 加速度查询

    /// <summary>
    /// Reads the cached acceleration. The status poll never updates this field, while AxisStop and
    /// AxisEStop set it to 0.
    /// </summary>
    public int GetAcceleration(int axisNo, out double acceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
        {
            acceleration = 0;
            return -1;
        }
        lock (_lock) { acceleration = _axes[axisNo].AccelerationMmPerSec2; }
        return 0;
    }

    #endregion

    #region 数字 IO

    /// <summary>
    /// Bounds are checked against the cached array length rather than `_diCount`, so an index
    /// always fits the array it reads.
    /// </summary>
    public int GetDi(int index, out int status)
    {
        if (index < 0 || index >= _diValues.Length)
        {
            status = 0;
            return -1;
        }
        lock (_lock) { status = _diValues[index] ? 1 : 0; }
        return 0;
    }

    public int GetDo(int index, out int status)
    {
        if (index < 0 || index >= _doValues.Length)
        {
            status = 0;
            return -1;
        }
        lock (_lock) { status = _doValues[index] ? 1 : 0; }
        return 0;
    }

    /// <summary>
    /// Returns -1 for a bad index, CardNotPowered before the first good poll, CardNotConnected with
    /// no reply, and otherwise 0 or the server's ErrorCode. The cached bit is written as soon as
    /// any reply arrives.
    /// </summary>
    public int SetDo(int index, int status)
    {
        if (index < 0 || index >= _doCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimSetDoPayload { Index = index, Value = status != 0 };
        var resp = SendCommand(SimCardCommands.SetDo, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock)
        {
            // The array may have shrunk between the first range check and taking the lock, so the
            // index is checked again before writing.
            if (index >= _doValues.Length) return -1;
            _doValues[index] = status != 0;
        }
        _logger?.Debug($"[TcpSimulate] DO[{index}] = {status}");
        return resp.Success ? 0 : resp.ErrorCode;
    }

    #endregion

    #region AD/DA 模拟量

    /// <summary>
    /// Converts the cached raw reading to physical units with the channel's config; a channel
    /// without one passes a null config to AnalogScaler.
    /// </summary>
    public int GetAd(int channel, out double value)
    {
        lock (_lock)
        {
            if (channel < 0 || channel >= _adValues.Length) { value = 0; return -1; }
            var raw = _adValues[channel];
            var cfg = channel < _adConfigs.Length ? _adConfigs[channel] : null;
            value = AnalogScaler.RawToPhysical(raw, cfg);
        }
        return 0;
    }

    public int GetDa(int channel, out double value)
    {
        lock (_lock)
        {
            if (channel < 0 || channel >= _daRawValues.Length) { value = 0; return -1; }
            var raw = _daRawValues[channel];
            var cfg = channel < _daConfigs.Length ? _daConfigs[channel] : null;
            value = AnalogScaler.RawToPhysical(raw, cfg);
        }
        return 0;
    }

    /// <summary>
    /// The value is converted from physical to raw with the channel's config before sending. The
    /// same conversion is stored locally, so GetDa's reverse conversion yields the physical value
    /// again.
    /// </summary>
    public int SetDa(int channel, double value)
    {
        if (channel < 0 || channel >= _daCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        // The server holds raw values, as it does for AI, so the raw value is sent.
        var payload = new SimSetAoPayload { Channel = channel, Value = AnalogScaler.PhysicalToRaw(value, channel < _daConfigs.Length ? _daConfigs[channel] : null) };
        var resp = SendCommand(SimCardCommands.SetAo, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        // Rechecked under the lock because the DA array can shrink between the first check and
        // this write.
        lock (_lock)
        {
            if (channel >= _daRawValues.Length) return -1;
            var cfg = channel < _daConfigs.Length ? _daConfigs[channel] : null;
            _daRawValues[channel] = AnalogScaler.PhysicalToRaw(value, cfg);
        }
        _logger?.Debug($"[TcpSimulate] DA[{channel}] = {value}");
        return resp.Success ? 0 : resp.ErrorCode;
    }

    #endregion

    #region 通道名称配置

    /// <summary>
    /// A null list leaves that channel kind untouched. A non-empty list sets the kind's count to
    /// its length, and an empty list clears the names but keeps the count. The lists are copied
    /// with ToArray, so later changes to the caller's lists have no effect here.
    /// </summary>
    public void ApplyChannelNames(IReadOnlyList<ChannelParam>? diChannels, IReadOnlyList<ChannelParam>? doChannels,
        IReadOnlyList<ChannelParam>? aiChannels, IReadOnlyList<ChannelParam>? aoChannels)
    {
        lock (_lock)
        {
            if (diChannels != null)
            {
                _diChannelParams = diChannels.ToArray();
                if (_diChannelParams.Count > 0) _diCount = _diChannelParams.Count;
            }
            if (doChannels != null)
            {
                _doChannelParams = doChannels.ToArray();
                if (_doChannelParams.Count > 0) _doCount = _doChannelParams.Count;
            }
            if (aiChannels != null)
            {
                _aiChannelParams = aiChannels.ToArray();
                if (_aiChannelParams.Count > 0) _adCount = _aiChannelParams.Count;
            }
            if (aoChannels != null)
            {
                _aoChannelParams = aoChannels.ToArray();
                if (_aoChannelParams.Count > 0) _daCount = _aoChannelParams.Count;
            }
            EnsureIoArrays();
        }

        SyncNamesToServer();
    }

    /// <summary>把本卡当前全部命名 / 规模同步到仿真服务器，便于跨进程图形化仿真显示。</summary>
    private void SyncNamesToServer()
    {
        // Returns quietly when not connected. Names and counts set before Initialize are therefore
        // sent only by the sync in ConnectAndStart.
        SimCardClient? client;
        lock (_lock) { client = _client; }
        if (client == null || !client.Connected) return;

        // Counts are always sent; each name map is attached only when at least one entry in it has
        // a non-empty name.
        var payload = new SimCardConfigurePayload
        {
            AxisCount = _axisCount,
            DiCount = _diCount,
            DoCount = _doCount,
            AdCount = _adCount,
            DaCount = _daCount
        };

        if (_axisParams.Count > 0)
        {
            // Names are keyed by each entry's Index, not its list position; if two entries share
            // an Index, the later one wins, and entries with empty names are left out.
            var axisNames = new Dictionary<int, string>();
            foreach (var ap in _axisParams)
            {
                if (!string.IsNullOrEmpty(ap.Name)) axisNames[ap.Index] = ap.Name;
            }
            if (axisNames.Count > 0) payload.AxisNames = axisNames;
        }
        if (_diChannelParams.Count > 0)
        {
            var diNames = new Dictionary<int, string>();
            foreach (var ch in _diChannelParams)
            {
                if (!string.IsNullOrEmpty(ch.Name)) diNames[ch.Index] = ch.Name;
            }
            if (diNames.Count > 0) payload.DiNames = diNames;
        }
        if (_doChannelParams.Count > 0)
        {
            var doNames = new Dictionary<int, string>();
            foreach (var ch in _doChannelParams)
            {
                if (!string.IsNullOrEmpty(ch.Name)) doNames[ch.Index] = ch.Name;
            }
            if (doNames.Count > 0) payload.DoNames = doNames;
        }
        if (_aiChannelParams.Count > 0)
        {
            var aiNames = new Dictionary<int, string>();
            foreach (var ch in _aiChannelParams)
            {
                if (!string.IsNullOrEmpty(ch.Name)) aiNames[ch.Index] = ch.Name;
            }
            if (aiNames.Count > 0) payload.AiNames = aiNames;
        }
        if (_aoChannelParams.Count > 0)
        {
            var aoNames = new Dictionary<int, string>();
            foreach (var ch in _aoChannelParams)
            {
                if (!string.IsNullOrEmpty(ch.Name)) aoNames[ch.Index] = ch.Name;
            }
            if (aoNames.Count > 0) payload.AoNames = aoNames;
        }

        // The reply is not used; a failure shows up only as a gated warning from SendCommand.
        SendCommand(SimCardCommands.ConfigureCard, payload);
    }

    /// <summary>
    /// Null lists become empty, so every channel then scales with a null config. Counts here can
    /// only grow: a config list longer than the current AD or DA count raises it, and a shorter one
    /// leaves the count alone.
    /// </summary>
    public void ApplyAnalogCfg(IReadOnlyList<AnalogChannelCfg>? adConfigs, IReadOnlyList<AnalogChannelCfg>? daConfigs)
    {
        lock (_lock)
        {
            _adConfigs = adConfigs?.ToArray() ?? [];
            _daConfigs = daConfigs?.ToArray() ?? [];
            // 配置可能包含名称之外的高位通道，通道数组必须随配置数量自动扩容，
            // 否则 GetAd/GetDa 读取时下标越界。
            if (_adConfigs.Length > _adCount) _adCount = _adConfigs.Length;
            if (_daConfigs.Length > _daCount) _daCount = _daConfigs.Length;
            EnsureIoArrays();
        }
    }

    #endregion

    #region 轴状态

    /// <summary>
    /// Returns the cached position, which the status poll refreshes about every 20 ms.
    /// </summary>
    public int GetPosition(int axisNo, out double position)
    {
        if (axisNo < 0 || axisNo >= _axisCount) { position = 0; return -1; }
        lock (_lock) { position = _axes[axisNo].PositionMm; }
        return 0;
    }

    /// <summary>
    /// The server is told first; the local position, status bits, homing flag and torque entries
    /// are reset only once a reply comes back.
    /// </summary>
    public int SetPosition(int axisNo, double position)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimSetPositionPayload { AxisNo = axisNo, Position = position };
        var resp = SendCommand(SimCardCommands.SetPosition, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock)
        {
            _axes[axisNo].ResetPosition(position);
            // Moving, Stopped, Negative and Failed are cleared. GetAxisStatus re-adds Stopped on
            // read, because position and target are now equal.
            _axes[axisNo].Status &= ~(MotionStatus.Moving | MotionStatus.Stopped | MotionStatus.Negative | MotionStatus.Failed);
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        return resp.Success ? 0 : resp.ErrorCode;
    }

    public int GetSpeed(int axisNo, out double speed)
    {
        if (axisNo < 0 || axisNo >= _axisCount) { speed = 0; return -1; }
        lock (_lock) { speed = _axes[axisNo].SpeedMmPerSec; }
        return 0;
    }

    /// <summary>
    /// Composes the reported status from the cached bits plus the servo, moving and in-position
    /// state, as done in ComposeAxisStatus.
    /// </summary>
    public int GetAxisStatus(int axisNo, out int status)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
        {
            status = 0;
            return -1;
        }

        lock (_lock)
        {
            status = (int)ComposeAxisStatus(_axes[axisNo]);
        }
        return 0;
    }

    /// <summary>
    /// GetAxisStatus already returns MotionStatus bits, so normalizing is a plain cast.
    /// </summary>
    public MotionStatus NormalizeAxisStatus(int axisNo, int rawStatus)
        => (MotionStatus)rawStatus;

    /// <summary>
    /// Gives 1 (done) only when the axis is neither moving nor flagged for torque control, and 0
    /// otherwise.
    /// </summary>
    public int GetAxisDone(int axisNo, out int status)
    {
        if (axisNo < 0 || axisNo >= _axisCount) { status = 0; return -1; }
        lock (_lock)
        {
            status = (_axes[axisNo].IsMoving || _torqueControlAxes[axisNo]) ? 0 : 1;
        }
        return 0;
    }

    /// <summary>
    /// After the server replies, the Alarm, PositiveLimit, NegativeLimit and Failed bits are
    /// cleared locally. This includes the Failed bit set by AxisEStop, and the next poll confirms
    /// or restores them.
    /// </summary>
    public int ClearAxisError(int axisNo)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimClearAlarmPayload { AxisNo = axisNo };
        var resp = SendCommand(SimCardCommands.ClearAlarm, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock)
        {
            _axes[axisNo].Status &= ~(MotionStatus.Alarm | MotionStatus.PositiveLimit | MotionStatus.NegativeLimit | MotionStatus.Failed);
        }
        return resp.Success ? 0 : resp.ErrorCode;
    }

    /// <summary>
    /// Any non-zero status enables the servo; the cached flag is set as soon as a reply arrives.
    /// </summary>
    public int SetServo(int axisNo, int status)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimSetServoPayload { AxisNo = axisNo, Enabled = status != 0 };
        var resp = SendCommand(SimCardCommands.SetServo, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock) { _axes[axisNo].IsServoOn = status != 0; }
        _logger?.Debug($"[TcpSimulate] Axis[{axisNo}] 伺服 {(status == 1 ? "使能" : "关闭")}");
        return resp.Success ? 0 : resp.ErrorCode;
    }

    public int GetServo(int axisNo, out int status)
    {
        if (axisNo < 0 || axisNo >= _axisCount) { status = 0; return -1; }
        lock (_lock) { status = _axes[axisNo].IsServoOn ? 1 : 0; }
        return 0;
    }

    #endregion

    #region 单轴运动

    /// <summary>
    /// A maxVelocity of 0 or less falls back to the axis's configured top speed. With the default
    /// param, that makes AbsMove(0, 50, 0, 0, 1000, 1000) send 100 mm/s. A rejected reply returns
    /// its code before any local change.
    /// </summary>
    public int AbsMove(int axisNo, double position, double startVelocity, double maxVelocity, double acceleration, double deceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimMovePayload
        {
            AxisNo = axisNo, Position = position,
            Velocity = maxVelocity > 0 ? maxVelocity : _axes[axisNo].Param.MaxVelocityMmPerSec,
            Acceleration = acceleration, Deceleration = deceleration
        };
        var resp = SendCommand(SimCardCommands.MoveAbs, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        // Marks the axis as moving toward the target until a poll reports the server's actual
        // state.
        lock (_lock)
        {
            var axis = _axes[axisNo];
            axis.TargetPositionMm = position;
            axis.MaxVelocityMmPerSec = payload.Velocity;
            axis.IsMoving = true;
            axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Failed);
            axis.Status |= MotionStatus.Moving;
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        _logger?.Debug($"[TcpSimulate] Axis[{axisNo}] 绝对运动: -> {position}, 速度={maxVelocity}");
        return 0;
    }

    /// <summary>
    /// The server receives the distance itself, while the local target is computed from the cached
    /// position. For example, position 10 with distance 5 gives target 15.
    /// </summary>
    public int RelMove(int axisNo, double distance, double startVelocity, double maxVelocity, double acceleration, double deceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimMovePayload
        {
            AxisNo = axisNo, Distance = distance,
            Velocity = maxVelocity > 0 ? maxVelocity : _axes[axisNo].Param.MaxVelocityMmPerSec,
            Acceleration = acceleration, Deceleration = deceleration
        };
        var resp = SendCommand(SimCardCommands.MoveRel, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        lock (_lock)
        {
            var axis = _axes[axisNo];
            axis.TargetPositionMm = axis.PositionMm + distance;
            axis.MaxVelocityMmPerSec = payload.Velocity;
            axis.IsMoving = true;
            axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Failed);
            axis.Status |= MotionStatus.Moving;
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        _logger?.Debug($"[TcpSimulate] Axis[{axisNo}] 相对运动: +{distance}");
        return 0;
    }

    /// <summary>
    /// The sign of maxVelocity picks the direction and its magnitude is the speed. For example, -20
    /// sends direction -1 at 20 mm/s, and 0 counts as positive.
    /// </summary>
    public int JogMove(int axisNo, double startVelocity, double maxVelocity, double acceleration, double deceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var direction = maxVelocity >= 0 ? 1 : -1;
        var payload = new SimMovePayload
        {
            AxisNo = axisNo, Velocity = Math.Abs(maxVelocity),
            Direction = direction, Acceleration = acceleration, Deceleration = deceleration
        };
        var resp = SendCommand(SimCardCommands.Jog, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        lock (_lock)
        {
            var axis = _axes[axisNo];
            // From a cached position of 10 moving in direction -1, the local target becomes 10 -
            // 1000000 = -999990, so the axis never looks in position while jogging.
            axis.TargetPositionMm = axis.PositionMm + direction * 1000000;
            axis.MaxVelocityMmPerSec = Math.Abs(maxVelocity);
            axis.IsMoving = true;
            axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Failed);
            axis.Status |= MotionStatus.Moving;
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        return 0;
    }

    #endregion

    #region 多轴插补 / 多点运动

    /// <summary>
    /// 直线插补（IInterpolationMotionCard）。
    /// 参数为轴号数组 + 目标位置数组；轴数 >= 2 的绝对直线运动由服务器协调开始与停止。
    /// </summary>
    public int LineMove(int coordinateSystem, LineMoveRequest request)
    {
        // Needs matching axis and target counts and at least two axes. Each axis must be in range
        // before the power check. A null acceleration becomes 0 and a null deceleration copies the
        // acceleration, so (500, null) sends 500/500.
        var axes = request.Axes.ToArray();
        var targets = request.TargetPositions.ToArray();
        if (axes.Length != targets.Length || axes.Length < 2) return -1;
        foreach (var axis in axes) { if (axis < 0 || axis >= _axisCount) return -1; }
        if (!_initialized || !_isPowered) return SimCardErrors.CardNotPowered;
        var velocity = request.Velocity.MaxVelocity;
        var acceleration = request.Velocity.Acceleration ?? 0;
        var deceleration = request.Velocity.Deceleration ?? acceleration;
        return SendLinearMove(axes, targets, velocity, acceleration, deceleration, "直线插补");
    }

    /// <summary>
    /// X and Y must be distinct, in-range axes. Locally, each axis is marked moving toward its end
    /// coordinate only, since the arc path itself is left to the server.
    /// </summary>
    public int ArcMove(int coordinateSystem, ArcMoveRequest request)
    {
        var axisX = request.AxisX;
        var axisY = request.AxisY;
        if (axisX < 0 || axisX >= _axisCount || axisY < 0 || axisY >= _axisCount || axisX == axisY)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var velocity = request.Velocity.MaxVelocity;
        var acceleration = request.Velocity.Acceleration ?? 0;
        var deceleration = request.Velocity.Deceleration ?? acceleration;
        var payload = new SimArcMovePayload
        {
            AxisX = axisX,
            AxisY = axisY,
            EndX = request.EndX,
            EndY = request.EndY,
            CenterX = request.CenterX,
            CenterY = request.CenterY,
            Clockwise = request.Clockwise,
            Velocity = velocity,
            Acceleration = acceleration,
            Deceleration = deceleration
        };
        var resp = SendCommand(SimCardCommands.MoveArc, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        lock (_lock)
        {
            MarkInterpolationAxisMoving(axisX, request.EndX, velocity);
            MarkInterpolationAxisMoving(axisY, request.EndY, velocity);
        }
        _logger?.Debug($"[TcpSimulate] 圆弧插补: 轴{axisX}/轴{axisY} -> ({request.EndX},{request.EndY}) 圆心({request.CenterX},{request.CenterY}) {(request.Clockwise ? "CW" : "CCW")}");
        return 0;
    }

    public int MultiAxisAbsMove(MultiAxisMoveRequest request)
    {
        var axes = request.Axes.ToArray();
        var targets = request.TargetPositions.ToArray();
        if (axes.Length != targets.Length || axes.Length < 2) return -1;
        foreach (var axis in axes) { if (axis < 0 || axis >= _axisCount) return -1; }
        if (!_initialized || !_isPowered) return SimCardErrors.CardNotPowered;

        var velocity = request.Velocity.MaxVelocity;
        var acceleration = request.Velocity.Acceleration ?? 0;
        var deceleration = request.Velocity.Deceleration ?? acceleration;
        return SendLinearMove(axes, targets, velocity, acceleration, deceleration, "多轴绝对");
    }

    /// <summary>
    /// The request's TargetPositions are treated as deltas. They are turned into absolute targets
    /// from the cached positions and sent as one linear move. For example, axes at 10 and 20 with
    /// deltas 5 and -5 get targets 15 and 15.
    /// </summary>
    public int MultiAxisRelMove(MultiAxisMoveRequest request)
    {
        var axes = request.Axes.ToArray();
        var deltas = request.TargetPositions.ToArray();
        if (axes.Length != deltas.Length || axes.Length < 2) return -1;
        foreach (var axis in axes) { if (axis < 0 || axis >= _axisCount) return -1; }
        if (!_initialized || !_isPowered) return SimCardErrors.CardNotPowered;

        var velocity = request.Velocity.MaxVelocity;
        var acceleration = request.Velocity.Acceleration ?? 0;
        var deceleration = request.Velocity.Deceleration ?? acceleration;

        // 在本地将相对位移换算成目标绝对位置（基于当前位置）。
        var targets = new double[axes.Length];
        lock (_lock)
        {
            for (var i = 0; i < axes.Length; i++)
                targets[i] = _axes[axes[i]].PositionMm + deltas[i];
        }
        return SendLinearMove(axes, targets, velocity, acceleration, deceleration, "多轴相对");
    }

    /// <summary>统一发送协调直线运动命令；多轴由服务器确保共同停止边界。</summary>
    private int SendLinearMove(int[] axisNos, double[] targets, double velocity, double acceleration, double deceleration, string what)
    {
        // One MoveLinear command carries all axes and targets together, so the server moves them
        // as one coordinated motion.
        var payload = new SimLinearMovePayload
        {
            AxisNos = axisNos, Targets = targets,
            Velocity = velocity, Acceleration = acceleration, Deceleration = deceleration
        };
        var resp = SendCommand(SimCardCommands.MoveLinear, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        // Each axis is marked moving only after a successful reply, so a rejected move leaves the
        // cache unchanged.
        lock (_lock)
        {
            for (var i = 0; i < axisNos.Length; i++)
                MarkInterpolationAxisMoving(axisNos[i], targets[i], velocity);
        }
        _logger?.Debug($"[TcpSimulate] {what}: {string.Join(", ", axisNos.Select((a, i) => $"轴{a}->{targets[i]}"))}, v={velocity}");
        return 0;
    }

    /// <summary>与单轴 AbsMove 一致地标记插补轴运动态。</summary>
    private void MarkInterpolationAxisMoving(int axisNo, double target, double velocity)
    {
        // The caller must hold `_lock`. A velocity of 0 or less keeps the axis's previous top
        // speed rather than overwriting it.
        var axis = _axes[axisNo];
        axis.TargetPositionMm = target;
        if (velocity > 0) axis.MaxVelocityMmPerSec = velocity;
        axis.IsMoving = true;
        axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Failed);
        axis.Status |= MotionStatus.Moving;
        _homingAxes[axisNo] = false;
        ClearTorqueControl(axisNo);
    }

    #endregion

    #region 运动控制命令

    /// <summary>
    /// A velocity of 0 or less becomes 50 mm/s. Locally the target is the offset, the Limit bit is
    /// cleared along with Stopped and Failed, and the homing flag is set.
    /// </summary>
    public int HomeMove(int axisNo, int mode, int direction, double velocity, double acceleration, double deceleration, double offsetMm)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;
        if (!_initialized || !_isPowered)
            return SimCardErrors.CardNotPowered;

        var payload = new SimHomePayload
        {
            AxisNo = axisNo, Mode = mode, Direction = direction,
            Velocity = velocity > 0 ? velocity : 50.0,
            Acceleration = acceleration, Deceleration = deceleration,
            Offset = offsetMm
        };
        var resp = SendCommand(SimCardCommands.Home, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;
        if (!resp.Success) return resp.ErrorCode;

        lock (_lock)
        {
            var axis = _axes[axisNo];
            axis.TargetPositionMm = offsetMm;
            axis.MaxVelocityMmPerSec = payload.Velocity;
            axis.IsMoving = true;
            axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Failed | MotionStatus.Limit);
            axis.Status |= MotionStatus.Moving;
            _homingAxes[axisNo] = true;
            ClearTorqueControl(axisNo);
        }
        _logger?.Debug($"[TcpSimulate] Axis[{axisNo}] 回零");
        return 0;
    }

    /// <summary>
    /// Unlike the motion commands, there is no power check, so a stop is still sent when the last
    /// poll reported the card unpowered. The local state is zeroed whenever any reply arrives.
    /// </summary>
    public int AxisStop(int axisNo, double deceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;

        var payload = new { AxisNo = axisNo };
        var resp = SendCommand(SimCardCommands.Stop, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock)
        {
            var axis = _axes[axisNo];
            axis.TargetPositionMm = axis.PositionMm;
            axis.SpeedMmPerSec = 0;
            axis.AccelerationMmPerSec2 = 0;
            axis.Status &= ~(MotionStatus.Moving | MotionStatus.Stopped | MotionStatus.Failed);
            axis.ResetMotion();
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        return resp.Success ? 0 : resp.ErrorCode;
    }

    /// <summary>
    /// Same flow as AxisStop, but the Failed bit is set locally. It stays set until ClearAxisError,
    /// SetPosition or a new move clears it, or a poll overwrites the status.
    /// </summary>
    public int AxisEStop(int axisNo, double deceleration)
    {
        if (axisNo < 0 || axisNo >= _axisCount)
            return -1;

        var payload = new { AxisNo = axisNo };
        var resp = SendCommand(SimCardCommands.EStop, payload);
        if (resp == null) return SimCardErrors.CardNotConnected;

        lock (_lock)
        {
            var axis = _axes[axisNo];
            axis.TargetPositionMm = axis.PositionMm;
            axis.SpeedMmPerSec = 0;
            axis.AccelerationMmPerSec2 = 0;
            axis.Status &= ~(MotionStatus.Stopped | MotionStatus.Moving);
            axis.Status |= MotionStatus.Failed;
            axis.ResetMotion();
            _homingAxes[axisNo] = false;
            ClearTorqueControl(axisNo);
        }
        return resp.Success ? 0 : resp.ErrorCode;
    }

    #endregion

    #region 伺服电机力矩控制 (ITorqueMotionCard)

    /// <summary>仿真卡不支持力矩控制，固定返回不支持错误码而非伪造通过。</summary>
    public int StartTorqueControl(int axisNo, int torqueRaw)
    {
        // An out-of-range axis returns -1 before NotSupported, so callers can tell a bad index
        // from the missing feature.
        if (axisNo < 0 || axisNo >= _axisCount) return -1;
        return SimCardErrors.NotSupported;
    }

    public int ChangeTorque(int axisNo, int torqueRaw)
    {
        if (axisNo < 0 || axisNo >= _axisCount) return -1;
        return SimCardErrors.NotSupported;
    }

    public int GetTorque(int axisNo, out int torqueRaw)
    {
        torqueRaw = 0;
        if (axisNo < 0 || axisNo >= _axisCount) return -1;
        return SimCardErrors.NotSupported;
    }

    #endregion

    #region 轴控制模式切换 (ICtrlModeMotionCard)

    /// <summary>
    /// Accepts MotionCtrlMode.None as a no-op returning 0; every other mode is refused as not
    /// supported.
    /// </summary>
    public int SetControlMode(int axisNo, MotionCtrlMode mode)
    {
        if (axisNo < 0 || axisNo >= _axisCount) return -1;
        return mode == MotionCtrlMode.None ? 0 : SimCardErrors.NotSupported;
    }

    public int GetControlMode(int axisNo, out MotionCtrlMode mode)
    {
        // Reports None for every valid axis, matching the only mode SetControlMode accepts.
        mode = MotionCtrlMode.None;
        if (axisNo < 0 || axisNo >= _axisCount) return -1;
        return 0;
    }

    #endregion

    #region 工具方法

    /// <summary>
    /// Resets one axis's torque flag, torque value and control mode together; callers hold `_lock`.
    /// </summary>
    private void ClearTorqueControl(int axisNo)
    {
        _torqueControlAxes[axisNo] = false;
        _currentTorques[axisNo] = 0;
        _controlModes[axisNo] = MotionCtrlMode.None;
    }

    /// <summary>
    /// Starts from the cached status bits, then forces ServoOn to match IsServoOn. A moving axis
    /// gets Moving without Stopped. A still axis within 0.0001 mm of its target gets Stopped
    /// without Moving: position 10.00005 against target 10 reads as stopped. A still axis 0.5 mm
    /// off keeps whatever motion bits it had.
    /// </summary>
    private static MotionStatus ComposeAxisStatus(AxisState axis)
    {
        var status = axis.Status;
        if (axis.IsServoOn)
            status |= MotionStatus.ServoOn;
        else
            status &= ~MotionStatus.ServoOn;

        if (axis.IsMoving)
        {
            status |= MotionStatus.Moving;
            status &= ~MotionStatus.Stopped;
        }
        else if (Math.Abs(axis.PositionMm - axis.TargetPositionMm) <= 0.0001)
        {
            status &= ~MotionStatus.Moving;
            status |= MotionStatus.Stopped;
        }
        return status;
    }

    #endregion

    /// <summary>
    /// Dispose does the same as Close, so it is a no-op on a card that was never initialized.
    /// </summary>
    public void Dispose() => Close();
}

namespace BRAVANIA.SimCard.Protocol;

/// <summary>
/// 模拟器错误码
/// </summary>
public static class SimCardErrors
{
    /// <summary>成功</summary>
    public const int Success = 0;

    /// <summary>板卡未上电</summary>
    public const int CardNotPowered = -1001;

    /// <summary>板卡未连接</summary>
    public const int CardNotConnected = -1002;

    /// <summary>轴号无效</summary>
    public const int InvalidAxis = -2001;

    /// <summary>索引无效</summary>
    public const int InvalidIndex = -2002;

    /// <summary>参数无效</summary>
    public const int InvalidParameter = -2003;

    /// <summary>运动命令失败</summary>
    public const int MotionFailed = -3001;

    /// <summary>功能不支持</summary>
    public const int NotSupported = -4001;

    /// <summary>内部错误</summary>
    public const int InternalError = -9999;

    /// <summary>
    /// 获取错误码描述
    /// </summary>
    public static string GetMessage(int errorCode) => errorCode switch
    {
        Success => "成功",
        CardNotPowered => "板卡未上电",
        CardNotConnected => "板卡未连接",
        InvalidAxis => "轴号无效",
        InvalidIndex => "索引无效",
        InvalidParameter => "参数无效",
        MotionFailed => "运动命令失败",
        NotSupported => "功能不支持",
        InternalError => "内部错误",
        _ => $"未知错误({errorCode})"
    };
}

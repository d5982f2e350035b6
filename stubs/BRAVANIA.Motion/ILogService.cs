// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
namespace BRAVANIA.Core.Abstractions;

/// <summary>
/// 日志服务
/// </summary>
public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception exception);
}

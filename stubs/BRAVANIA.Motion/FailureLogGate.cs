// Stand-in for the host platform that loads this plug-in (not in this repo): only what the plug-in uses.
namespace BRAVANIA.Core.Diagnostics;

/// <summary>
/// 失败日志闸门：同一 key 的重复失败只记一次，恢复时报告被抑制的条数。
/// </summary>
public sealed class FailureLogGate
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (string Message, int Skipped)> _failures = new();

    /// <summary>
    /// True for the first failure of a key and whenever its message changes; a repeat is counted
    /// and returns false.
    /// </summary>
    public bool ShouldLog(string message, string key)
    {
        lock (_lock)
        {
            var found = _failures.TryGetValue(key, out var failure);
            var repeat = found && failure.Message == message;
            _failures[key] = (message, failure.Skipped + (repeat ? 1 : 0));
            return !repeat;
        }
    }

    /// <summary>
    /// True once after failures of the key, with the number of suppressed repeats; false when the
    /// key had no failure.
    /// </summary>
    public bool Recovered(out int skipped, string key)
    {
        lock (_lock)
        {
            var found = _failures.Remove(key, out var failure);
            skipped = failure.Skipped;
            return found;
        }
    }
}

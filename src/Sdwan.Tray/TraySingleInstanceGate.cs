/*
 * Decides whether this process is the primary tray instance by creating a named mutex, and lets
 * later launches wake the primary through named events. The primary keeps the mutex for the gate's
 * lifetime and alone may create the auto-reset events that the tray context polls; a secondary
 * process only opens those existing events and sets them.
 */
using System.Threading;

namespace Sdwan.Tray;

internal sealed class TraySingleInstanceGate : IDisposable
{
    private readonly Mutex? _mutex;

    private TraySingleInstanceGate(bool isPrimary, Mutex? mutex)
    {
        IsPrimary = isPrimary;
        _mutex = mutex;
    }

    public bool IsPrimary { get; }

    public static TraySingleInstanceGate Acquire()
    {
        try
        {
            // The mutex is requested as initially owned. When createdNew is false, another process
            // already holds the name, so this handle is released and the process becomes
            // secondary.
            Mutex mutex = new(true, TraySingleInstanceNames.MutexName, out bool createdNew);
            if (createdNew)
            {
                return new TraySingleInstanceGate(true, mutex);
            }

            mutex.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            // 另一套权限上下文里已有托盘时，按已运行处理，避免重复图标。
        }

        return new TraySingleInstanceGate(false, null);
    }

    public static void SignalOpenConsole()
    {
        Signal(TraySingleInstanceNames.OpenConsoleEventName);
    }

    public static void SignalOpenLogin()
    {
        Signal(TraySingleInstanceNames.OpenLoginEventName);
    }

    /// <summary>
    /// If no primary has created the event yet, OpenExisting throws and the request is dropped
    /// silently.
    /// </summary>
    private static void Signal(string eventName)
    {
        try
        {
            using EventWaitHandle handle = EventWaitHandle.OpenExisting(eventName);
            handle.Set();
        }
        catch
        {
            // 旧进程无法响应时直接退出，避免刷出启动失败提示。
        }
    }

    public EventWaitHandle CreateOpenConsoleEvent()
    {
        if (!IsPrimary)
        {
            throw new InvalidOperationException("只有主托盘进程可以监听打开控制台事件。");
        }

        // Created unsignaled and auto-reset, so each Set from a secondary process satisfies
        // exactly one poll.
        return new EventWaitHandle(false, EventResetMode.AutoReset, TraySingleInstanceNames.OpenConsoleEventName);
    }

    public EventWaitHandle CreateOpenLoginEvent()
    {
        if (!IsPrimary)
        {
            throw new InvalidOperationException("只有主托盘进程可以监听打开登录窗口事件。");
        }

        return new EventWaitHandle(false, EventResetMode.AutoReset, TraySingleInstanceNames.OpenLoginEventName);
    }

    public void Dispose()
    {
        _mutex?.Dispose();
    }
}

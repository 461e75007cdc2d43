namespace LorraLia.WinRT.Prism;

/// <summary>
/// The WinRT compositor and capture host (DispatcherQueueHost). Its callers hold it without reading
/// a member yet.
/// </summary>
public interface IWinRtBridge
{
}

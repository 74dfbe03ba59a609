/*
 * Keeps one shared IM service instance. A live instance of the requested type is reused; otherwise
 * the current one is disposed and a new instance replaces it. DestroyIMShareInstance disposes the
 * instance but keeps the reference.
 */
using Sytazo.InstantMessaging;
using HybridClass.Models;
using HybridClass.Models.Interfaces;
using Log = HybridClass.Models.Log;

namespace HybridClass.Core.IM;

/// <summary>
/// 生产 IM 单例的工厂
/// </summary>
public static class ImServiceFactory
{
    private static IInstantMessaging? _currentImService;
    public static IInstantMessaging GetIMShareInstance(ImInfo imInfo)
    {
        // A disposed instance is never handed out again; it falls through to creating a new one.
        if (_currentImService is {IsDisposed:false})
        {
            if (_currentImService.Type == imInfo.Type)
            {
                return _currentImService;
            }
            _currentImService.Dispose();
        }

        if (imInfo.Type == 0)
        {
            _currentImService = new VelsatecInstantMessaging();
        }
        else
        {
            _currentImService = new VelsatecInstantMessaging();
        }
        return _currentImService;
    }

    /// <summary>
    /// The field still points at the disposed object, and the IsDisposed check in
    /// GetIMShareInstance then makes the next call create a fresh instance.
    /// </summary>
    public static void DestroyIMShareInstance()
    {
        _currentImService?.Dispose();
    }

}

/*
 * Routes single IM commands to registered handlers by their action. The constructor subscribes to
 * the service's SingleCommandReceived event. Each payload is parsed as an ImMessageFormat and its
 * action is looked up among the registered ICommandHandler instances. The content, turned back
 * into a string, is then passed to the matching handler together with the raw bytes and the
 * message sources. Dispose detaches from the service event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Sytazo.InstantMessaging;
using HybridClass.Core.IM.General;
using HybridClass.Models;
using Newtonsoft.Json;
using Log = HybridClass.Models.Log;

namespace HybridClass.Core.IM;

/// <summary>
///     向接收接口注册不同的Action的回调
/// </summary>
internal class VelsatecImCommandHandler : IDisposable
{
    private readonly IImService _imService;
    /// <summary>
    /// Holds at most one handler per action string, keyed by ICommandHandler.Action.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICommandHandler> _commandHandlers = new();

    public VelsatecImCommandHandler(IImService imService)
    {
        _imService = imService;
        _imService.SingleCommandReceived += ImServiceOnSingleCommandReceived;
    }

    /// <summary>
    /// 注册改命令的处理
    /// </summary>
    /// <param name="commandHandler"></param>
    /// <returns></returns>
    public bool RegisterCommandCallback(ICommandHandler commandHandler)
    {
        // Returns false and keeps the existing handler when a handler with the same Action is
        // already registered.
        return _commandHandlers.TryAdd(commandHandler.Action, commandHandler);
    }
    
    /// <summary>
    /// 取消该回调
    /// </summary>
    /// <param name="commandHandler"></param>
    /// <returns></returns>
    public bool UnRegisterCommandCallback(ICommandHandler commandHandler)
    {
        // Removal goes by Action alone, so it also removes a different handler instance that
        // happens to share the same Action.
        return _commandHandlers.TryRemove(commandHandler.Action, out _);
    }

    private void ImServiceOnSingleCommandReceived(object? sender, IMSingleCommandEventArgs e)
    {
        RaiseCommandEvent(e.Data,e.OriginData,e.Sources);
    }

    private void RaiseCommandEvent(string data, byte[] originalData, Sytazo.InstantMessaging.DataModel.MessageSources messageSources)
    {
        // Exceptions from parsing and from the handler itself are logged here and not rethrown
        // into the service's event.
        try
        {
            if (string.IsNullOrWhiteSpace(data)) return;
            var messageFormat = JsonConvert.DeserializeObject<ImMessageFormat>(data);
            if (messageFormat == null) return;
            if (messageFormat.Action is not { } action || string.IsNullOrWhiteSpace(action)) return;

            _commandHandlers.TryGetValue(action, out var handler);
            // The content reaches the handler as its ToString text. Blank content and actions with
            // no registered handler are ignored without logging.
            if (handler == null || string.IsNullOrWhiteSpace(messageFormat.Content?.ToString())) return;
            handler.CommandCallback(messageFormat.Content.ToString(), originalData, messageSources);
        }
        catch (Exception exception)
        {
            Log.Error("[IM] 收到信令类型处理异常",exception);
        }
    }

    /// <summary>
    /// This only unsubscribes from the service; the registered handlers stay in the dictionary.
    /// </summary>
    public void Dispose()
    {
        _imService.SingleCommandReceived -= ImServiceOnSingleCommandReceived;
    }
}

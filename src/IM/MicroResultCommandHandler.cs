/*
 * Handles the "studentPublish" IM command. It deserializes the command into a MicroResult and
 * raises OnMicroResult with it, or logs an error when parsing yields null.
 */
using Sytazo.InstantMessaging.DataModel;
using Newtonsoft.Json;
using HybridClass.Models;

namespace HybridClass.Core.IM;

class MicroResultCommandHandler:ICommandHandler
{
    public event EventHandler<MicroResult>? OnMicroResult;

    public void CommandCallback(string command, byte[] originalData, MessageSources messageSources)
    {
        Log.Message("[VelsatecIM] Receive MicroResultCommand: " + command);
        var result = JsonConvert.DeserializeObject<MicroResult>(command);
        if (result == null)
        {
            Log.Error("[VelsatecIM] MicroResultCommand Deserialize Error");
            return;
        }

        OnMicroResult?.Invoke(this, result);
    }

    /// <summary>
    /// The dispatch key differs from the class name: messages with action "studentPublish" are
    /// routed here.
    /// </summary>
    public string Action => "studentPublish";
}

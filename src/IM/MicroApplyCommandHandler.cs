/*
 * Handles the "microApply" IM command. It parses the command JSON into MicroApplyCommand and
 * raises OnMicroApply with the sender's fromId.
 */
using Sytazo.InstantMessaging.DataModel;
using HybridClass.Models;
using Newtonsoft.Json;

namespace HybridClass.Core.IM;

public class MicroApplyCommandHandler:ICommandHandler
{
    public event EventHandler<string>? OnMicroApply;

    public void CommandCallback(string command, byte[] originalData, MessageSources messageSources)
    {
        Log.Message("[VelsatecIM] Receive MicroApplyCommand: " + command);
        var result = JsonConvert.DeserializeObject<MicroApplyCommand>(command);
        // A missing fromId or an empty one is logged and dropped, so subscribers only ever get a
        // non-empty id.
        if (result == null || string.IsNullOrEmpty(result.FromId))
        {
            Log.Error("[VelsatecIM] MicroApplyCommand Deserialize Error");
            return;
        }

        OnMicroApply?.Invoke(this, result.FromId);
    }

    /// <summary>
    /// VelsatecImCommandHandler uses this value as the dispatch key, so only messages whose action
    /// equals it reach this handler.
    /// </summary>
    public string Action => "microApply";
}

[JsonObject]
public class MicroApplyCommand
{
    [JsonProperty("fromId")]
    public string? FromId { get; set; }
}

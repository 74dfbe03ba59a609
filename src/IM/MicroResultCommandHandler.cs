using Sytazo.InstantMessaging.DataModel;
using Newtonsoft.Json;
using HybridClass.Models;

namespace HybridClass.Core.IM;

class MicroResultCommandHandler:ICommandHandler
{
    public event EventHandler<MicroResult>? OnMicroResult;

    public void CommandCallback(string command, byte[] originalData, MessageSources messageSources)
    {
        // The log text says MicroApply, but this handler processes the studentPublish result.
        Log.Message("[VelsatecIM] Receive MicroApplyCommand: " + command);
        var result = JsonConvert.DeserializeObject<MicroResult>(command);
        if (result == null)
        {
            Log.Error("[VelsatecIM] MicroApplyCommand Deserialize Error");
            return;
        }

        OnMicroResult?.Invoke(this, result);
    }

    public string Action => "studentPublish";
}

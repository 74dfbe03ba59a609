using Sytazo.InstantMessaging.DataModel;

namespace HybridClass.Core.IM;

/// <summary>
/// Handles the single commands of one Action.
/// </summary>
public interface ICommandHandler
{
    string Action { get; }

    /// <summary>
    /// Receives the command's content as JSON text.
    /// </summary>
    void CommandCallback(string command, byte[] originalData, MessageSources messageSources);
}

using System;
using OWGameEvents;

/// <summary>
/// The game's connection to Overwolf's game-events database: one handle for the game's id.
/// </summary>
public class OWDatabaseConnection
{
    readonly IntPtr _handle = OwGameEventsDllWrapper.owgame_events_create(Wrappers.OWConstants.GAME_ID);

    public event Action onDatabaseClosed;

    public IntPtr GetHandle()
    {
        return _handle;
    }

    public void Close()
    {
        OwGameEventsDllWrapper.owgame_events_close(_handle);
        if (onDatabaseClosed != null) onDatabaseClosed();
    }
}

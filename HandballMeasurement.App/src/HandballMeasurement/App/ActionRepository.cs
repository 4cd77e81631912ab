namespace HandballMeasurement.App;

/// <summary>Held by <see cref="AppState"/>; nothing in the App reads or writes actions yet.</summary>
public sealed class ActionRepository
{
}

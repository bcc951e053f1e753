namespace HubRaceway;

// One car on a race board.
internal sealed class Entrant
{
    public ulong Id;
    public string Name;
    /// <summary>
    /// Byte range, so at most 256 slots.
    /// </summary>
    public byte Slot;
    /// <summary>
    /// Short, so laps stay below 32768.
    /// </summary>
    public short Laps;
    public int Progress;
    public bool Finished;
    public float FinishTime;
}

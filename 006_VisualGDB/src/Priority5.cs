/// <summary>
/// Five priority levels numbered zero through four.
/// </summary>
public enum Priority5
{
    Level0 = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
}

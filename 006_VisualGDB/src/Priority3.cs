public enum Priority3
{
    Low = 0,
    Normal = 1,
    High = 2,
}

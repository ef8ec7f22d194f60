/// <summary>
/// The header of a loop ("while (busy)", "for (;;)") found by the declarator parser at the
/// start of a statement; the statement that follows it is the loop body.
/// </summary>
public class LoopHeader : Declarator
{
}

/// <summary>
/// The base of the wizard host's dispatch interface; the derived interface declares every member it calls.
/// </summary>
public interface IWizardBase
{
}

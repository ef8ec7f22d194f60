/// <summary>
/// The tree node or menu that raised a command or a value change, as passed to the handlers.
/// </summary>
public interface EventSender
{
}

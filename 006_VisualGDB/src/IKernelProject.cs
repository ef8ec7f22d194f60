/// <summary>
/// A project of a Linux kernel or kernel module.
/// </summary>
public interface IKernelProject
{
}

/*
 * Parameterless delegate returning a bool, marked ComVisible(false) so that COM clients don't see
 * it.
 */
using System.Runtime.InteropServices;

[ComVisible(false)]
public delegate bool ConditionCheck();

/*
 * A list of potentially hookable symbols built from an existing list's elements, carrying explicit
 * end-of-FLASH and end-of-RAM values and a selected-functions-only flag.
 */
using System.Collections.Generic;
using LanlaLix.Logic;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
  public class HookableSymbolList : List<PotentiallyHookableSymbol>
  {
    public ulong ExplicitEndOfFLASH { get; set; }
    public ulong ExplicitEndOfRAM { get; set; }
    public bool InstrumentSelectedFunctionsOnly { get; set; }

    public HookableSymbolList(List<PotentiallyHookableSymbol> list) : base(list)
    {
    }
  }
}

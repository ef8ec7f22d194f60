/*
 * Holds a machine record with a mutable name, index and enabled flag and a fixed Id; ToString
 * gives "Name:Index", e.g. "vm:2".
 */
using System;

public class MachineEntry {
	public string Name;
	public int Index;
	public bool Enabled;
	public readonly int Id;
	public MachineEntry(string name, int index, bool enabled, int id) {
		this.Name = name;
		this.Index = index;
		this.Enabled = enabled;
		this.Id = id;
	}
	public override string ToString() {
		return String.Format("{0}:{1}", Name, Index);
	}
}

using System.Collections.Generic;

/// <summary>A member list made of a plain list of entries (empty when the parse gives no member list).</summary>
public class DeclarationList : DeclarationSet
{
	readonly List<Declaration> m_Items;

	public DeclarationList(List<Declaration> items)
	{
		m_Items = items ?? new List<Declaration>();
	}

	public override int GetCount()
	{
		return m_Items.Count;
	}

	public override string GetText(int index)
	{
		return IsValid(index) ? m_Items[index].Name : null;
	}

	public override int GetImageIndex(int index)
	{
		return IsValid(index) ? m_Items[index].Glyph : 0;
	}

	public override string GetDisplayText(int index)
	{
		return IsValid(index) ? (m_Items[index].DisplayText ?? m_Items[index].Name) : null;
	}

	public override string GetDescription(int index)
	{
		return IsValid(index) ? m_Items[index].Description : null;
	}

	bool IsValid(int index)
	{
		return index >= 0 && index < m_Items.Count;
	}
}

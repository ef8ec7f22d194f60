/*
 * Merges several static smart tags into one: the actions of all children are listed in constructor
 * order, disposal reaches every child, and a removal raised by any child is re-raised with the
 * composite as sender. Position, length and the ephemeral flag come from the first child alone.
 */
using System;
using System.Collections.Generic;
using GalleRio;

/// <summary>
/// Composite smart tag unites actions of several smart tags
/// </summary>
class CompositeSmartTag : IStaticSmartTag
{
	IStaticSmartTag[] m_Underlying;

	public CompositeSmartTag(params IStaticSmartTag[] underlying)
	{
		// At least one child is required because the position, length and flag properties read
		// element 0.
		if (underlying == null || underlying.Length == 0)
			throw new ArgumentException("Composite smart tag must have at least one child tag");
		m_Underlying = underlying;

		foreach (var t in m_Underlying) 
			t.TagRemoved += OnTagRemoved;
	}


	void OnTagRemoved(object sender, EventArgs e)
	{
		if (TagRemoved != null)
			TagRemoved(this, e);
	}

	public int InitialOffset { get { return m_Underlying[0].InitialOffset; } }
	public int InitialLength { get { return m_Underlying[0].InitialLength; } }

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{ 
			foreach (IStaticSmartTag s in m_Underlying) 
				foreach (IUniversalSmartTagAction a in s.Actions) 
					yield return a; 
		}
	}

	public void Dispose()
	{
		foreach (IStaticSmartTag s in this.m_Underlying) 
			s.Dispose();
	}

	public event EventHandler TagRemoved;

	public bool IsEphemeral { get { return m_Underlying[0].IsEphemeral; } } // queried for the first element
}

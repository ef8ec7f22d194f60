using System.Collections.Generic;

public abstract partial class Node2
{
	public partial class ElementNode : Node2
	{
		public abstract partial class ElementBase
		{
			public class NamedElement : ElementBase
			{
				// The prefix the property names start with, and the token that may follow it
				public readonly string Prefix;
				public readonly string PreToken;

				public override NodeKind Kind
				{
					get
					{
						// A NamedElement always reports the List category, whatever its prefix and
						// pretoken are.
						return NodeKind.List;
					}
				}

				public NamedElement(string prefix, string preToken)
				{
					this.Prefix = prefix;
					this.PreToken = preToken;
				}
			}
		}
	}
}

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
				public readonly string a;
				public readonly string b;

				public override NodeKind Kind
				{
					get
					{
						// A NamedElement always reports the List category, whatever its title and
						// description are.
						return NodeKind.List;
					}
				}

				public NamedElement(string title, string description)
				{
					this.a = title;
					this.b = description;
				}
			}
		}
	}
}

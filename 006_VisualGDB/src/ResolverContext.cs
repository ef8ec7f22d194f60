/*
 * Literals pair a shown text with an Id and report a kind through an override: BoundLiteral
 * reports Text, PlainLiteral reports Icon, and KeyLiteral reports Key.
 */
using Dravidor;
using win = System.Windows;
using wc = System.Windows.Controls;

public abstract partial class ResolverContext
{
	public partial class Literals : ResolverContext
	{
		public abstract partial class LiteralBase
		{
			/// <summary>What the literal shows.</summary>
			public abstract LiteralKind Kind { get; }

			/// <summary>The text shown; Id names what it stands for (an icon, a key).</summary>
			public string Text { get; protected set; }
			public string Id { get; protected set; }

			public class BoundLiteral : LiteralBase
			{
				public override LiteralKind Kind => LiteralKind.Text;

				public BoundLiteral(string text, string id)
				{
					Text = text; Id = id;
				}
			}

			public class PlainLiteral : LiteralBase
			{
				public override LiteralKind Kind => LiteralKind.Icon;

				/// <summary>
				/// Unlike the other two constructors, this one takes the id first and the text
				/// second.
				/// </summary>
				public PlainLiteral(string id, string text)
				{
					Id = id; Text = text;
				}
			}

			public class KeyLiteral : PlainLiteral
			{
				/// <summary>
				/// This override means a KeyLiteral reports Key even though it derives from
				/// PlainLiteral.
				/// </summary>
				public override LiteralKind Kind => LiteralKind.Key;

				public KeyLiteral(string text, string id)
					: base(null, null)
				{
					// The base constructor was given nulls, so these assignments set the values
					// this literal keeps.
					Text = text; Id = id;
				}
			}
		}
	}
}

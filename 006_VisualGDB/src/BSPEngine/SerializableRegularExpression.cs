using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A regular expression that definition files hold as the text of its element, e.g.
	/// &lt;NormalRegex&gt;^#define (\w+)&lt;/NormalRegex&gt;.
	/// </summary>
	public class SerializableRegularExpression
	{
		[XmlText]
		public string Expression;

		Regex _Regex;

		/// <summary>
		/// Built from Expression on first use and again after Expression changes; null when
		/// Expression is null.
		/// </summary>
		[XmlIgnore]
		public Regex Regex
		{
			get
			{
				if (Expression == null)
					return null;
				if (_Regex == null || _Regex.ToString() != Expression)
					_Regex = new Regex(Expression);
				return _Regex;
			}
		}
	}
}

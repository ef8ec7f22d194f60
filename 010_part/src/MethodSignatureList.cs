/*
 * Adapts an array of MethodEntry records to the managed package framework's Methods base class, so
 * the editor can list method overloads with their names, descriptions, return types and
 * parameters. Every lookup indexes straight into the stored array. The bracket characters come
 * from the supplied BracketCharacters when they are set, and from the base class otherwise.
 */
using System.Diagnostics.CodeAnalysis;

	class MethodSignatureList : Microsoft.VisualStudio.Package.Methods
	{
		private MethodEntry[] methodList;

		public readonly int contextIndex;

		public readonly LanguageService.BracketCharacters brackets;

		public MethodSignatureList(MethodEntry[] methodList, int overloadId, LanguageService.BracketCharacters parser)
		{
			this.contextIndex = overloadId;
			this.brackets = parser;

			// A null list is replaced by an empty array, so GetCount returns 0 instead of
			// throwing.
			if (methodList == null)
				this.methodList = new MethodEntry[0];
			else
				this.methodList = methodList;
		}

		public override string OpenBracket
		{
			get
			{
				// A '\0' in brackets.a means no bracket was supplied, so the base class default is
				// used; otherwise the single character becomes a one-character string.
				if (brackets.a != '\0')
					return new string(brackets.a, 1);
				return base.OpenBracket;
			}
		}

		public override string CloseBracket
		{
			get
			{
				if (brackets.c != '\0')
					return new string(brackets.c, 1);
				return base.CloseBracket;
			}
		}



		public override int GetCount()
		{
			return methodList.Length;
		}

		public override string GetName(int index)
		{
			return methodList[index].Name;
		}

		public override string GetDescription(int index)
		{
			return methodList[index].Description;
		}

		public override string GetType(int index)
		{
			return methodList[index].ReturnType;
		}

		public override void GetParameterInfo(int index, int iParam, out string pszName, out string pszDisplay, out string pszDescription)
		{
			MethodEntry.ParameterEntry p = methodList[index].Parameters[iParam];
			pszName = p.Name;
			pszDisplay = p.Display;
			pszDescription = p.Description;
		}

		public override int GetParameterCount(int index)
		{
			// A null Parameters array counts as zero parameters; GetParameterInfo does no such
			// check and would fail on that entry.
			if (methodList[index].Parameters != null)
				return methodList[index].Parameters.Length;
			else
				return 0;
		}
	}

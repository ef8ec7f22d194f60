/*
 * Holds debugger-specific command strings and reply-parsing templates, read from XML, which turn
 * text replies into addresses, symbols, source lines, module lists, frame details and signal
 * tables. Load picks the first *.gdbworkaround file in a directory whose version regex and IsLLDB
 * flag fit the running debugger, then an embedded resource, then an instance built only from field
 * initializers. Most w* classes pair a command string with ReplyTemplate regexes whose idx* fields
 * name capture groups. Their Parse methods take the first matching template through
 * FindMatchingReplyTemplate and convert the named groups with ParseAddr.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;

namespace GDBController
{
	public class GDBWorkaroundDatabase
	{
		public bool IsLLDB;
		/// <summary>
		/// Default filter kept when no file or resource supplies one: it matches version text
		/// starting with "7.", such as "7.12".
		/// </summary>
		public GDBWorkaroundDatabase.RegexWrapper VersionRegex = new RegexWrapper("^7\\.");
		public wFindSymbolByAddr FindSymbolByAddr = new wFindSymbolByAddr();
		public wGetSymbolAddr GetSymbolAddr = new wGetSymbolAddr();
		public wFindLineByAddr FindLineByAddr = new wFindLineByAddr();
		public wGetLineAddr GetLineAddr = new wGetLineAddr();
		public wListModules ListModules = new wListModules();
		public wGetFrameInfo GetFrameInfo = new wGetFrameInfo();
		public wInfoSignals InfoSignals = new wInfoSignals();
		public wCreateCatchpoint CreateCatchpoint = new wCreateCatchpoint();
		public wResolveTypedef ResolveTypedef = new wResolveTypedef();
		public wCompareSections CompareSections = new wCompareSections();

		/// <summary>
		/// Tries templates in list order and returns the first successful match with its template,
		/// so more specific patterns must come earlier. Returns null, with a default template, when
		/// nothing matches, the list is empty or matching throws.
		/// </summary>
		static Match FindMatchingReplyTemplate<_ReplyClass>(string reply, IEnumerable<_ReplyClass> templates, out _ReplyClass matchingTemplate)
			where _ReplyClass: ReplyTemplate
		{
			matchingTemplate = default(_ReplyClass);

			try
			{
				foreach (_ReplyClass repl in templates)
				{
					Match regexMatch = repl.RegularExpression.Match(reply);
					if (regexMatch.Success)
					{
						matchingTemplate = repl;
						return regexMatch;
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Nullable form of the overload below: null instead of false.
		/// </summary>
		static public ulong? ParseAddr(string str)
		{
			if(GDBWorkaroundDatabase.ParseAddr(str, out ulong addr))
				return addr;
			return null;
		}
		/// <summary>
		/// Only the text before the first space is used, so "0x1000 &lt;main+4&gt;" yields 0x1000 =
		/// 4096. A "0x" prefix selects hex and anything else is parsed as decimal, so "1000" gives
		/// 1000 and unprefixed hex fails. Null input gives false with addr 0.
		/// </summary>
		static public bool ParseAddr(string str, out ulong addr)
		{
			if (str == null)
			{
				addr = 0;
				return false;
			}

			int spc = str.IndexOf(' ');
			if (spc != -1)
				str = str.Substring(0, spc);

			if (str.StartsWith("0x"))
				return ulong.TryParse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out addr);

			return ulong.TryParse(str, out addr);
		}

		/// <summary>
		/// A file that fails to deserialize or match is skipped, and a missing or unreadable
		/// directory falls through to the embedded resource.
		/// </summary>
		static public GDBWorkaroundDatabase Load(string directory, SemanticVersion gdbVersion)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(GDBWorkaroundDatabase));
			try
			{
				if (Directory.Exists(directory))
				{
					foreach (string file in Directory.GetFiles(directory, "*.gdbworkaround"))
					{
						try
						{
							using (System.IO.FileStream openStream = System.IO.File.OpenRead(file))
							{
								GDBWorkaroundDatabase thisMatches = (GDBWorkaroundDatabase)serializer.Deserialize(openStream);
								// IsLLDB is compared to IsTagged, so a file only serves versions
								// whose tag flag equals its own.
								if (thisMatches.VersionRegex.Match(gdbVersion.VersionText).Success && thisMatches.IsLLDB == gdbVersion.IsTagged)
									return thisMatches;
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch
			{
			}

			try
			{
				Stream bundledStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(gdbVersion.IsTagged ? "GDBController.WorkaroundDatabase.lldb.gdbworkaround" : "GDBController.WorkaroundDatabase.default.gdbworkaround");
				if (bundledStream != null)
					return (GDBWorkaroundDatabase)serializer.Deserialize(bundledStream);
			}
			catch
			{
			}

			// Last resort: every template list is empty and every frame regex null, so each Parse
			// finds nothing.
			return new GDBWorkaroundDatabase();
		}

		/// <summary>
		/// Lets XmlSerializer store a Regex as its pattern string. Setting RegexString compiles a
		/// new Regex, so an invalid pattern throws during deserialization, and a null pattern
		/// leaves no Regex.
		/// </summary>
		public class RegexWrapper
		{
			[XmlIgnore]
			Regex Regex;
			public string RegexString
			{
				get
				{
					if (Regex == null)
						return null;
					return Regex.ToString();
				}
				set
				{
					if (value == null)
						Regex = null;
					else
						Regex = new Regex(value);
				}
			}
			public RegexWrapper()
			{
			}
			public RegexWrapper(string s)
			{
				RegexString = s;
			}
			public Match Match(string s)
			{
				return Regex.Match(s);
			}
		}

		public class ReplyTemplate
		{
			public RegexWrapper RegularExpression;
		}

		public class wFindSymbolByAddr
		{
			public class fsbaSuccessfulReplyTemplate : ReplyTemplate
			{
				public int idxSymbolName;
				public int idxSymbolAddr;
				public int idxOffset;
			}

			public string CommandFormat;
			public List<fsbaSuccessfulReplyTemplate> SuccessfulReplies = new List<fsbaSuccessfulReplyTemplate>();
			/// <summary>
			/// Returns the symbol name, or null when no template matches. Group 0 is the whole
			/// match, so an index of 0 means the group is absent. The offset comes from the offset
			/// group if present, otherwise from origAddr minus the symbol address: 0x1010 minus
			/// 0x1000 gives 0x10.
			/// </summary>
			public string Parse(ulong origAddr, string reply, out ulong offset)
			{
				fsbaSuccessfulReplyTemplate template;
				Match match = FindMatchingReplyTemplate(reply, SuccessfulReplies, out template);
				if (match == null)
				{
					offset = 0;
					return null;
				}

				if (template.idxOffset > 0)
				{
					ParseAddr(match.Groups[template.idxOffset].ToString(), out offset);
				}
				else if (template.idxSymbolAddr > 0)
				{
					ParseAddr(match.Groups[template.idxSymbolAddr].ToString(), out ulong symbolAddr);
					// An unparseable symbol address leaves symbolAddr at 0, so the offset becomes
					// origAddr itself.
					offset = origAddr - symbolAddr;
				}
				else
					offset = 0;

				return match.Groups[template.idxSymbolName].ToString();
			}
		}

		public class wGetSymbolAddr
		{
			public class gsaSuccessfulReplyTemplate : ReplyTemplate
			{
				public int idxAddress;
			}

			public string CommandFormat;
			public List<gsaSuccessfulReplyTemplate> SuccessfulReplies = new List<gsaSuccessfulReplyTemplate>();
			public bool Parse(string reply, out ulong result)
			{
				gsaSuccessfulReplyTemplate template;
				Match match = FindMatchingReplyTemplate(reply, SuccessfulReplies, out template);
				if (match == null)
				{
					result = 0;
					return false;
				}

				return ParseAddr(match.Groups[template.idxAddress].ToString(), out result);
			}
		}

		public class wFindLineByAddr
		{
			public class flbaSuccessfulReplyTemplate : ReplyTemplate
			{
				public int idxFile;
				public int idxLine;
			}

			public string CommandFormat;
			public List<flbaSuccessfulReplyTemplate> SuccessfulReplies = new List<flbaSuccessfulReplyTemplate>();
			public bool Parse(string reply, out string file, out int line)
			{
				flbaSuccessfulReplyTemplate template;
				Match match = FindMatchingReplyTemplate(reply, SuccessfulReplies, out template);
				if (match == null)
				{
					file = null;
					line = 0;
					return false;
				}

				// file is set even when the line group does not parse as a decimal int.
				file = match.Groups[template.idxFile].ToString();
				return int.TryParse(match.Groups[template.idxLine].ToString(), out line);
			}
		}

		public class wGetLineAddr
		{
			public class glaSuccessfulReplyTemplate : ReplyTemplate
			{
				public int idxAddress;
				public int idxEndAddress;
			}

			public string CommandFormat;
			public List<glaSuccessfulReplyTemplate> SuccessfulReplies = new List<glaSuccessfulReplyTemplate>();
			public bool Parse(string reply, out ulong lineStart, out ulong lineEnd)
			{
				glaSuccessfulReplyTemplate template;
				Match match = FindMatchingReplyTemplate(reply, SuccessfulReplies, out template);
				// Both outputs are zeroed first so they are defined on every return. An index of 0
				// or less leaves that bound at 0 while still reporting success.
				lineStart = lineEnd = 0;
				if (match == null)
				{
					return false;
				}

				if (template.idxAddress > 0 && !ParseAddr(match.Groups[template.idxAddress].ToString(), out lineStart))
					return false;
				if (template.idxEndAddress > 0 && !ParseAddr(match.Groups[template.idxEndAddress].ToString(), out lineEnd))
					return false;
				return true;
			}
		}

		public class wListModules
		{
			public class wlmSuccessfulReplyTemplate : ReplyTemplate
			{
				public RegexWrapper InfoLineRegex;
				public int idxStart;
				public int idxEnd;
				public int idxSymbolFlag;
				public RegexWrapper SymbolFlagMeansYes;
				public int idxFullPath;
			}
			public string ListCommand;
			public List<wlmSuccessfulReplyTemplate> SuccessfulReplies = new List<wlmSuccessfulReplyTemplate>();
			/// <summary>
			/// The first line must match a header template, which supplies the per-line regex and
			/// group indices for the remaining lines. Lines that do not match InfoLineRegex are
			/// skipped. An empty array or an unknown header gives null.
			/// </summary>
			public List<MiSession.Symbol> Parse(string[] reply)
			{
				if (reply.Length < 1)
					return null;

				wlmSuccessfulReplyTemplate template;
				Match match = FindMatchingReplyTemplate(reply[0], SuccessfulReplies, out template);
				if (match == null)
					return null;

				List<MiSession.Symbol> symFiles = new List<MiSession.Symbol>();
				for (int i = 1; i < reply.Length; i++)
				{
					match = template.InfoLineRegex.Match(reply[i]);
					if (match.Success)
					{
						var symbolFile = new MiSession.Symbol();
						// Here -1 marks an absent group, unlike the > 0 test in the symbol and
						// line parsers. A row with an unparseable address is dropped.
						if (template.idxStart != -1 && !ParseAddr(match.Groups[template.idxStart].ToString(), out symbolFile.Address))
							continue;

						if (template.idxEnd != -1)
						{
							if (!ParseAddr(match.Groups[template.idxEnd].ToString(), out ulong addrEnd))
								continue;
							// Length is end minus start: 0x400000 to 0x401000 gives 0x1000.
							symbolFile.Length = addrEnd - symbolFile.Address;
						}

						if (template.idxSymbolFlag != -1)
							symbolFile.IsFunction = template.SymbolFlagMeansYes.Match(match.Groups[template.idxSymbolFlag].ToString()).Success;

						symbolFile.FileName = match.Groups[template.idxFullPath].ToString();

						// Name is the text after the last slash or backslash, so
						// "/usr/lib/libc.so" gives "libc.so".
						int slash = symbolFile.FileName.LastIndexOfAny(new char[] { '\\', '/' });
						if (slash == -1)
							symbolFile.Name = symbolFile.FileName;
						else
							symbolFile.Name = symbolFile.FileName.Substring(slash + 1);

						symFiles.Add(symbolFile);
					}
				}

				return symFiles;
			}
		}

		public class wGetFrameInfo
		{
			public string CommandTemplate;
			public RegexWrapper FrameBaseRegex;
			public RegexWrapper CallerLocationRegex;
			public RegexWrapper ArgListRegex;
			public RegexWrapper LocalsRegex;
			public RegexWrapper PreviousFrameRegex;
			public RegexWrapper PcRegex;
			public RegexWrapper SavedRegistersStart;
			public RegexWrapper SavedRegister;
			public char SavedRegisterSeparator;
			public RegexWrapper InlineFrameMessage, OutermostFrameMessage;
			/// <summary>
			/// Every configured regex is tried on every line and a null one is skipped, so a later
			/// matching line overwrites an earlier value. Each regex reads group 1 into the frame
			/// field paired with it.
			/// </summary>
			public GdbSessionBase.StackFrame2 Parse(IEnumerable<string> reply)
			{
				if (reply == null)
					return null;

				GdbSessionBase.StackFrame2 frame = new GdbSessionBase.StackFrame2();
				List<GdbSessionBase.SymbolLocation> savedRegisters = new List<GdbSessionBase.SymbolLocation>();

				bool inSavedRegisters = false;

				foreach (string line in reply)
				{
					Match match;
					match = FrameBaseRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.Address);

					match = CallerLocationRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.CodeLimit);

					match = ArgListRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.StackLimit);

					match = LocalsRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.DataLimit);

					match = PreviousFrameRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.Offset);

					match = PcRegex?.Match(line);
					if (match?.Success == true)
						GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out frame.Flags);

					match = InlineFrameMessage?.Match(line);
					if (match?.Success == true)
						frame.Attributes |= GdbSessionBase.FrameAttributes.Primary;

					match = OutermostFrameMessage?.Match(line);
					if (match?.Success == true)
						frame.Attributes |= GdbSessionBase.FrameAttributes.Secondary;

					// After a line matches SavedRegistersStart, each later line is split on
					// SavedRegisterSeparator and each piece is matched for a name in group 1 and
					// an address in group 2. The start line itself is not scanned, and an
					// unparseable address is stored as 0.
					if (SavedRegistersStart?.Match(line)?.Success == true)
						inSavedRegisters = true;
					else if (inSavedRegisters)
					{
						foreach (string reg in line.Split(SavedRegisterSeparator))
						{
							match = SavedRegister?.Match(reg);
							if (match?.Success == true)
							{
								savedRegisters.Add(new GdbSessionBase.SymbolLocation() { Name5 = match.Groups[1].Value, Address = GDBWorkaroundDatabase.ParseAddr(match.Groups[2].Value).GetValueOrDefault() });
							}
						}
					}
				}

				// A frame is returned only when the FrameBaseRegex value parsed to a non-zero
				// address.
				if (frame.Address == 0)
					return null;

				if (savedRegisters.Count > 0)
					frame.Arguments = savedRegisters.ToArray();

				return frame;
			}
		}

		public class wInfoSignals
		{
			public class wisSignalLineTemplate : ReplyTemplate
			{
				public int idxSignalName;
				public int idxStop;
				public int idxPrint;
				public int idxPass;
				public int idxDescription;
				public string ValueForYes;
				public string ValueForNo;
			}

			public string ListCommand;
			public List<wisSignalLineTemplate> SuccessfulReplies = new List<wisSignalLineTemplate>();

			/// <summary>
			/// Every template is tried on every line, so a line matching two templates adds two
			/// entries, and exceptions are not caught here. A flag is true only when its group text
			/// equals ValueForYes exactly; any other text, including ValueForNo, gives false.
			/// </summary>
			public GdbSessionBase.SignalInfo[] Parse(IEnumerable<string> reply)
			{
				List<GdbSessionBase.SignalInfo> ret = new List<GdbSessionBase.SignalInfo>();
				foreach (string line in reply)
				{
					foreach (var repl in SuccessfulReplies)
					{
						Match match = repl.RegularExpression.Match(line);
						if (match.Success)
						{
							GdbSessionBase.SignalInfo sig = new GdbSessionBase.SignalInfo();
							if (repl.idxSignalName != -1)
								sig.Name = match.Groups[repl.idxSignalName].ToString();
							if (repl.idxStop != -1)
								sig.Stop = match.Groups[repl.idxStop].ToString() == repl.ValueForYes;
							if (repl.idxPrint != -1)
								sig.Print = match.Groups[repl.idxPrint].ToString() == repl.ValueForYes;
							if (repl.idxPass != -1)
								sig.Pass = match.Groups[repl.idxPass].ToString() == repl.ValueForYes;
							if (repl.idxDescription != -1)
								sig.Description = match.Groups[repl.idxDescription].ToString();
							ret.Add(sig);
						}
					}
				}
				return ret.ToArray();
			}
		}

		/// <summary>
		/// Carries a command, a reply regex and the capture group to extract, with no parsing code
		/// of its own.
		/// </summary>
		public class wCreateCatchpoint
		{
			public string Command;
			public RegexWrapper ReplyTemplate;
			public int idxCatchpointNumber;
		}

		public class wResolveTypedef
		{
			public string Command;
			public RegexWrapper ReplyTemplate;
			public int idxResultGroupNumber;
		}

		public class wCompareSections
		{
			public string Command;
			public RegexWrapper SectionLineRegex;
			public int idxSectionName;
			public int idxStatus;
			public string MatchStatus;
			public string MismatchStatus;
		}
	}
}

/*
 * Parses JSON text into a tree of JsonNode objects, writes such trees back to text, and compares a
 * remote machine's environment variables as seen by an interactive shell and by non-interactive
 * command execution. JsonParser.Parse gets tokens from Lexer and passes an enumerator to
 * ParseValue, which calls ParseObject and ParseArray recursively; every parse step leaves the
 * enumerator on the first token after what it consumed. Writing goes through a shared JsonWriter,
 * with each node's WriteJson appending to it. EnvironmentChecker runs `env` between two random
 * marker lines over a shell channel and through TargetController, then parses both outputs and
 * reports the variables that differ.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;
using System.Linq;

/// <summary>
/// Base of the JSON tree; the only way to render a node is ToJsonString, which creates a fresh
/// writer and starts at indent level zero.
/// </summary>
abstract public class JsonNode {
    /// <summary>
    /// Each node appends its own text and recurses into children with the same writer, so one
    /// StringBuilder collects the whole document.
    /// </summary>
    protected abstract void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level);

    public string ToJsonString() {
        JsonNode.JsonWriter writer=new JsonNode.JsonWriter();
        this.WriteJson(writer,new JsonNode.IndentLevel());
        return writer.ToString();
    }

    /// <summary>
    /// Object node whose members are kept in a Dictionary, so output order is the dictionary's
    /// enumeration order rather than the source order.
    /// </summary>
    public class JsonObject:JsonNode {
        public Dictionary<string,JsonNode> Members;
        /// <summary>
        /// Expects the enumerator on a '{' token and returns with it on the token after the
        /// matching '}'; members are parsed as key, ':' and value, and ParseValue moves past each
        /// value.
        /// </summary>
        internal static JsonNode.JsonObject ParseObject(IEnumerator<Lexer.JsonToken> tokens,string text) {
            if (tokens.Current.f!=Lexer.TokenKind.k || text[tokens.Current.g]!='{') throw new JsonParseException("JSON object does not start with '{' at offset "+tokens.Current.g);
            Dictionary<string, JsonNode> members=new Dictionary<string, JsonNode>();
            if (!tokens.MoveNext()) return new JsonNode.JsonObject() { Members=members };
            while (true) {
                if (tokens.Current.f == Lexer.TokenKind.k && text[tokens.Current.g]=='}') {
                    tokens.MoveNext();
                    return new JsonNode.JsonObject() { Members=members };
                }
                // Keys must be tokens of kind l; bare words are rejected here even though
                // ParseValue accepts them as values.
                if (tokens.Current.f!=Lexer.TokenKind.l) throw new JsonParseException("Expected a string within a JSON list at offset "+tokens.Current.g);
                string name=JsonParser.Unquote(text.Substring(tokens.Current.g,tokens.Current.Length));
                if(!tokens.MoveNext() || tokens.Current.f!=Lexer.TokenKind.o || text[tokens.Current.g]!=':') throw new JsonParseException("Expected a ':' within a JSON list at offset "+tokens.Current.g);
                if(!tokens.MoveNext()) throw new JsonParseException("Unexpected end of JSON stream at offset "+tokens.Current.g);
                JsonNode value=JsonParser.ParseValue(tokens,text);
                // A repeated key does not fail: the later value replaces the earlier one.
                members[name]=value;
                // After a value, anything other than a kind o token ends the loop and must be the
                // closing '}'; a ',' followed directly by '}' is accepted.
                if(tokens.Current.f!=Lexer.TokenKind.o) break;
                if (text[tokens.Current.g]==',') {
                    if (!tokens.MoveNext()) return new JsonNode.JsonObject() { Members=members };
                    continue;   //Extra ',' at the end of the list, wow!
                } else break;
            }
            if (tokens.Current.f == Lexer.TokenKind.k && text[tokens.Current.g] == '}') {
                tokens.MoveNext();
            } else throw new JsonParseException("Expected ',' or '}' within a JSON list at offset "+tokens.Current.g);
            return new JsonNode.JsonObject() { Members=members };
        }

        /// <summary>
        /// Returns null both for a missing member and for a null name, so callers cannot tell these
        /// apart.
        /// </summary>
        public JsonNode GetMember(string name) {
            if (name==null) return null;
            JsonNode result;
            return this.Members.TryGetValue(name,out result)?result:null;
        }

        /// <summary>
        /// Objects are written one member per line with four spaces per level; for example
        /// {"a":[1,2]} becomes "{", newline, four spaces, "\"a\": [1, 2]", newline, "}". An empty
        /// object still produces a blank indented line between the braces.
        /// </summary>
        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) {
            writer.Write("{",level);
            JsonNode.IndentLevel inner=level.Next();
            writer.WriteNewLine(inner);
            Dictionary<string,JsonNode> members = this.Members;
            // A null Members dictionary is written as an empty object instead of failing.
            KeyValuePair<string,JsonNode>[] pairs=members==null?null:((IEnumerable<KeyValuePair<string,JsonNode>>)members).ToArray();
            if (pairs!=null && pairs.Length!=0) {
                for (int index=0;index<pairs.Length;index++) {
                    writer.Write(JsonParser.Quote(pairs[index].Key),inner);
                    writer.Write(": ",inner);
                    pairs[index].Value.WriteJson(writer,inner);
                    if (index!=pairs.Length-1) {
                        writer.Write(",",inner);
                        writer.WriteNewLine(inner);
                    }
                }
            }
            // The closing brace goes on a new line at the outer level, while the members used the
            // inner level.
            writer.WriteNewLine(level);
            writer.Write("}",level);
        }
    }

    /// <summary>
    /// Nesting depth carried down while writing; Next returns a copy one deeper and leaves the
    /// caller's level unchanged.
    /// </summary>
    protected struct IndentLevel {
        public readonly int Level;
        public IndentLevel(int level) { this.Level=level; }
        public JsonNode.IndentLevel Next() { return new JsonNode.IndentLevel(this.Level+1); }
    }

    /// <summary>
    /// Accumulates output text; only WriteNewLine uses the indent level.
    /// </summary>
    protected class JsonWriter {
        private StringBuilder builder = new StringBuilder();

        public override string ToString() {
            return this.builder.ToString();
        }

        /// <summary>
        /// The level argument is ignored, so indentation appears only after explicit new lines.
        /// </summary>
        public void Write(string text,JsonNode.IndentLevel level) {
            this.builder.Append(text);
        }
        /// <summary>
        /// A new line followed by four spaces per level, e.g. level 2 adds eight spaces.
        /// </summary>
        internal void WriteNewLine(JsonNode.IndentLevel level) {
            this.builder.Append("\n");
            this.builder.Append(new String(' ',level.Level*4));
        }
    }

    public class JsonString:JsonNode {
        public string Value;
        public override string ToString() { return this.Value; }

        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) { writer.Write(JsonParser.Quote(this.Value),level); }
    }
    public class JsonInteger:JsonNode {
        public long Value;
        public override string ToString() { return this.Value.ToString(); }

        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) { writer.Write(this.Value.ToString(),level); }
    }
    public class JsonNumber:JsonNode {
        public double Value;
        public override string ToString() { return this.Value.ToString(); }

        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) { writer.Write(this.Value.ToString(),level); }
    }
    public class JsonBoolean:JsonNode {
        public bool Value;
        public override string ToString() { return this.Value.ToString(); }

        /// <summary>
        /// bool.ToString gives "True" or "False", so it is lower-cased to produce JSON literals.
        /// </summary>
        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) { writer.Write(this.Value.ToString().ToLower(),level);}
    }
    public class JsonArray:JsonNode {
        public JsonNode[] Items;
        /// <summary>
        /// Same contract as ParseObject but for '[' ... ']'; elements are any value ParseValue
        /// accepts, and a trailing ',' before ']' is accepted.
        /// </summary>
        internal static JsonNode.JsonArray ParseArray(IEnumerator<Lexer.JsonToken> tokens,string text) {
            if (tokens.Current.f!=Lexer.TokenKind.k || text[tokens.Current.g]!='[') throw new JsonParseException("JSON list does not start with '[' at offset "+tokens.Current.g);
            List<JsonNode> items=new List<JsonNode>();
            if (!tokens.MoveNext()) return new JsonNode.JsonArray() { Items=items.ToArray() };
            // An immediate ']' yields an empty array and skips the element loop.
            if (tokens.Current.f == Lexer.TokenKind.k && text[tokens.Current.g]==']') {
                tokens.MoveNext();
            } else {
                while (true) {
                    items.Add(JsonParser.ParseValue(tokens,text));
                    if(tokens.Current.f!=Lexer.TokenKind.o) break;
                    if (text[tokens.Current.g]==',') {
                        if (!tokens.MoveNext()) return new JsonNode.JsonArray() { Items=items.ToArray() };
                        continue;
                    } else break;
                }
                if (tokens.Current.f == Lexer.TokenKind.k && text[tokens.Current.g] == ']') {
                    tokens.MoveNext();
                } else throw new JsonParseException("Expected ',' or ']' within a JSON list at offset "+tokens.Current.g);
            }
            return new JsonNode.JsonArray() { Items=items.ToArray() };
        }
        public override string ToString() { return string.Format("JSON list of {0} elements",this.Items==null?0:this.Items.Length); }

        /// <summary>
        /// Arrays are written on one line with ", " between items and pass the same level to their
        /// children, so an object inside an array still indents relative to the enclosing object.
        /// </summary>
        protected override void WriteJson(JsonNode.JsonWriter writer, JsonNode.IndentLevel level) {
            writer.Write("[",level);
            if (this.Items!=null && this.Items.Length!=0) {
                for(int index=0;index<this.Items.Length;index++) {
                    this.Items[index].WriteJson(writer,level);
                    if (index!=this.Items.Length-1) writer.Write(", ",level);
                }
            }
            writer.Write("]",level);
        }
    }
}
public class JsonParser {
    /// <summary>
    /// Dispatches on the current token: '{' and '[' go to the container parsers, a kind l token
    /// becomes an unquoted string, a kind b token is classified as a bare word, and a '-' of kind o
    /// negates the value that follows.
    /// </summary>
    internal static JsonNode ParseValue(IEnumerator<Lexer.JsonToken> tokens,string text) {
        if (tokens.Current.f==Lexer.TokenKind.k && text[tokens.Current.g]=='{') {
            return JsonNode.JsonObject.ParseObject(tokens,text);
        }
        if (tokens.Current.f==Lexer.TokenKind.k && text[tokens.Current.g]=='[') {
            return JsonNode.JsonArray.ParseArray(tokens,text);
        }
        JsonNode result;
        if (tokens.Current.f==Lexer.TokenKind.l) {
            JsonNode.JsonString str=new JsonNode.JsonString();
            str.Value=JsonParser.Unquote(text.Substring(tokens.Current.g,tokens.Current.Length));
            result=str;
        } else if (tokens.Current.f==Lexer.TokenKind.b) {
            string word=text.Substring(tokens.Current.g,tokens.Current.Length);
            ulong unsignedValue;
            // A word starting with a digit is tried as an unsigned integer first, e.g. "42" gives
            // 42 and "0x1F" gives 31; "1.5" fails that test and falls through to the double parse.
            if (Char.IsDigit(word[0]) && JsonParser.TryParseUnsigned(word,out unsignedValue)) {
                result=new JsonNode.JsonInteger() { Value=(long)unsignedValue };
            } else if (word=="true" || word=="false") {
                result=new JsonNode.JsonBoolean() { Value=(word=="true") };
            } else {
                double doubleValue;
                // Words that are neither numbers nor true/false, such as "null", are kept as plain
                // strings.
                if (Double.TryParse(word,out doubleValue)) result=new JsonNode.JsonNumber() { Value=doubleValue };
                else result=new JsonNode.JsonString() { Value=word };
            }
        } else {
            // Negation recurses on the next token, so "- 5" and "-5" split into two tokens both
            // give -5; only integers and doubles can be negated.
            if (tokens.Current.f == Lexer.TokenKind.o && text[tokens.Current.g] == '-') {
                tokens.MoveNext();
                result=JsonParser.ParseValue(tokens,text);
                JsonNode.JsonInteger integer=result as JsonNode.JsonInteger;
                if (integer!=null) integer.Value=-integer.Value;
                else {
                    JsonNode.JsonNumber number=result as JsonNode.JsonNumber;
                    if (number!=null) number.Value=-number.Value;
                    else throw new JsonParseException("Cannot negate "+result);
                }
                // Returns directly because the recursive call has already moved past the negated
                // value.
                return result;
            } else throw new JsonParseException("Unexpected JSON element: "+text.Substring(tokens.Current.g,tokens.Current.Length)+" at position " +tokens.Current.g);
        }
        // Moves past the single token this value consumed so the caller sees the following ',' or
        // closing bracket.
        tokens.MoveNext();
        return result;
    }

    /// <summary>
    /// Strips the outer quotes only when the text both starts and ends with '"'; otherwise the text
    /// is returned unchanged, and escape sequences are decoded with Regex.Unescape's rules.
    /// </summary>
    public static string Unquote(string text) {
        if (String.IsNullOrEmpty(text)) return text;
        if (text[0]!='"') return text;
        if (text[text.Length-1]!='"') return text;
        return System.Text.RegularExpressions.Regex.Unescape(text.Substring(1,text.Length-2));
    }

    /// <summary>
    /// Wraps the text in quotes and escapes quotes, backslashes and the listed control characters;
    /// any other character, including other control characters, is copied as is.
    /// </summary>
    public static string Quote(string text) {
        StringBuilder builder=new StringBuilder();
        builder.Capacity=text.Length+9;
        builder.Append("\"");
        foreach(char ch in text) {
            switch (ch) {
            case '\"':
                builder.Append("\\\"");
                continue;
            case '\\':
                builder.Append("\\\\");
                continue;
            case '\n':
                builder.Append("\\n");
                continue;
            case '\r':
                builder.Append("\\r");
                continue;
            case '\b':
                builder.Append("\\b");
                continue;
            case '\t':
                builder.Append("\\t");
                continue;
            case '\f':
                builder.Append("\\f");
                continue;
            default:
                builder.Append(ch);
                continue;
            }
        }
        builder.Append("\"");
        return builder.ToString();
    }

    /// <summary>
    /// Accepts decimal text or a "0x"-prefixed hex value; a null input returns false with value 0.
    /// </summary>
    public static bool TryParseUnsigned(string text,out ulong value) {
        if (text==null) {
            value=0;
            return false;
        }
        // Anything after the first space is dropped, so "12 extra" parses as 12.
        int spaceIndex=text.IndexOf(' ');
        if (spaceIndex!=-1) text=text.Substring(0,spaceIndex); 
        if (text.StartsWith("0x")) return ulong.TryParse(text.Substring(2),System.Globalization.NumberStyles.AllowHexSpecifier,null,out value);
        return ulong.TryParse(text, out value);
    }

    /// <summary>
    /// Returns null when the lexer produces no token list; otherwise parses a single value from the
    /// first token and ignores any tokens left after it.
    /// </summary>
    public static JsonNode Parse(string text) {
        Lexer.TokenKind state=Lexer.TokenKind.Initial;
        // Replacing new lines with spaces keeps the string length, so token offsets still index
        // the original text passed to ParseValue.
        IList<Lexer.JsonToken> tokens=new Lexer(null,false).Tokenize(text.Replace('\n',' ').Replace('\r',' '),ref state,false);
        if (tokens==null) return null;
        using (IEnumerator<Lexer.JsonToken> enumerator=tokens.GetEnumerator()) {
            // Positions the enumerator on the first token, as ParseValue reads Current
            // immediately.
            enumerator.MoveNext();
            return JsonParser.ParseValue(enumerator,text);
        }
    }
}
/// <summary>
/// Finds environment variables whose value differs between an interactive shell and the automated
/// command path on the target.
/// </summary>
static class EnvironmentChecker {
    /// <summary>
    /// Collects NAME=VALUE pairs from lines between the start and end marker lines, splitting at
    /// the first '=' so values may themselves contain '='. Lines are compared after trimming and
    /// must equal a marker exactly. Lines before the start marker are skipped, and an end marker
    /// seen before the start marker returns an empty result.
    /// </summary>
    private static Dictionary<string, string> ParseEnvOutput(string startMarker, string endMarker, IEnumerable<string> lines) {
        Dictionary<string,string> result=new Dictionary<string,string>();
        bool started=false;
        foreach(string rawLine in lines) {
            if (rawLine==null) continue;
            string line=rawLine.Trim();
            if (line==startMarker) {
                started=true;
                continue;
            }
            if (line==endMarker) return result;
            if (started) {
                int index=line.IndexOf('=');
                // Lines without '=' are skipped, and a later line with the same name overwrites
                // the earlier value.
                if (index!=-1) result[line.Substring(0,index)]=line.Substring(index+1);
            }
        }
        // Reached only when the end marker never appears; the whole input is logged before
        // throwing.
        Logger.ErrorLog2.Log("Unexpected output from 'env':");
        foreach(string line in lines) Logger.ErrorLog2.Log("  "+line);
        throw new Exception("Cannot parse the output of env - missing start/end marker");
    }

    /// <summary>
    /// One differing variable; AutoValue is null when the variable is absent from the automated
    /// environment.
    /// </summary>
    public class VariableMismatchRecord {
        public string Name { get; set; }
        public string InteractiveValue { get; set; }
        public string AutoValue { get; set; }
        public override string ToString() {
            return string.Format("{0}: {1} => {2}", this.Name, this.InteractiveValue, this.AutoValue);
        }
    }

    /// <summary>
    /// Returns null when nothing differs. Only variables present in the interactive shell are
    /// checked, so variables that exist only in the automated environment are never reported.
    /// </summary>
    public static VariableMismatchRecord[] FindEnvironmentMismatches(TargetController target, SshConnectionWorker connection,int timeout) {
        // Random GUID markers make it unlikely that real `env` output contains a line equal to
        // either marker.
        string startMarker="---start-"+Guid.NewGuid().ToString()+"---";
        string endMarker="---end-"+Guid.NewGuid().ToString()+"---";
        Dictionary<string, string> interactiveVariables;
        using (ISshChannel channel=connection.StartShellChannel(null,"xterm",SortOrder2.Ascending)) {
            using (EnvironmentChecker.OutputCollector collector=new EnvironmentChecker.OutputCollector(endMarker)) {
                channel.DataReceived+=new DataReceivedHandler(collector.OnDataReceived);
                channel.Closed+=new EventCallback(collector.OnClosed);
                channel.IsListening=true;
                // The terminal may echo this command line back; it contains the end marker after
                // "echo ", not at the start of a line, so neither the collector's "\n"+marker test
                // nor ParseEnvOutput's exact line match is triggered by the echo.
                string command=string.Format("echo {0} && env && echo {1}\n",startMarker,endMarker);
                byte[] commandBytes=Encoding.UTF8.GetBytes(command);
                int attempt;
                // The command is sent up to three times, each followed by a wait of the full
                // timeout, until the collector signals.
                for(attempt=0;attempt<3;attempt++) {
                    channel.InputStream.Write(commandBytes,0,commandBytes.Length);
                    if (collector.WaitForOutput(timeout)) break;
                }
                // The event stays set once signaled, so this wait returns at once after a
                // successful attempt; it only times out again when all attempts failed.
                if (!collector.WaitForOutput(timeout)) {
                    channel.InputStream.Write(new byte[] {3},0,1);
                    Logger.TraceLog.Log("Environment validation failed");
                    Logger.TraceLog.Log("Environment validation command line: "+command.TrimEnd());
                    string response=collector.Output ?? "";
                    Logger.TraceLog.Log(string.Format("Environment validation response ({0} characters, timeout={1}): ",response.Length,timeout));
                    foreach(string line in response.Split('\n')) Logger.TraceLog.Log("  "+line.TrimEnd());
                    throw new TimeoutException("Timed out waiting for 'env' command");
                }
                // The collector also signals when the channel closes, so output without the end
                // marker reaches ParseEnvOutput here and makes it throw.
                interactiveVariables=EnvironmentChecker.ParseEnvOutput(startMarker,endMarker,collector.Output.Split('\n'));
            }
        }
        // Runs the same marker-delimited `env` through the target's non-interactive execution so
        // both outputs can go through the same parser.
        List<string> autoOutput=target.ExecuteLines("echo",string.Format("{0} && env && echo {1}",startMarker,endMarker),null,null,-1,true);
        Dictionary<string, string> autoVariables=EnvironmentChecker.ParseEnvOutput(startMarker,endMarker,autoOutput);
        // The configured list is ';'-separated; a null setting is treated as an empty string.
        Dictionary<string, bool> ignoredVariables=CollectionUtilities.ToDictionary<string,bool>((HostHelpers.AppServices.AppSettings.Common.SSH.IgnoredMismatchingEnvironmentVariables ?? "").Split(';'),null);
        List<EnvironmentChecker.VariableMismatchRecord> mismatches=new List<EnvironmentChecker.VariableMismatchRecord>();
        foreach(KeyValuePair<string, string> variable in interactiveVariables) {
            if (ignoredVariables.ContainsKey(variable.Key)) continue;
            // Skips names that cannot be compared meaningfully between the two sessions.
            if (variable.Key.Contains("(")) continue;     //Ignore bash shell functions
            if (variable.Key.Contains("%")) continue;     //Ignore PowerShell cookies
            if (variable.Key.StartsWith("INFINALITY_FT_")) continue;
            if (variable.Key=="SSH_SESSID") continue;
            if (variable.Key.StartsWith("DBUS_")) continue;
            // Values containing an escape character are skipped as terminal-specific.
            if (variable.Value.Contains("\x1b")) continue;
            // TryGetValue leaves autoValue null for a missing variable, which then counts as a
            // mismatch.
            string autoValue; autoVariables.TryGetValue(variable.Key,out autoValue);
            if (autoValue!=variable.Value) mismatches.Add(new EnvironmentChecker.VariableMismatchRecord() { Name=variable.Key, AutoValue=autoValue, InteractiveValue=variable.Value });
        }
        return mismatches.Count==0?null:mismatches.ToArray();
    }

    /// <summary>
    /// Gathers bytes from a shell channel and sets an event once the end marker begins a line or
    /// the channel closes.
    /// </summary>
    private class OutputCollector:IDisposable {
        private string endMarker;
        private List<byte> buffer=new List<byte>();
        private ManualResetEvent doneEvent;
        public OutputCollector(string endMarker) {
            this.endMarker=endMarker;
            this.doneEvent=new ManualResetEvent(false);
        }

        /// <summary>
        /// Only stream type 0 is kept; every chunk triggers a decode of the whole buffer to look
        /// for the end marker, and any exception from that check is swallowed.
        /// </summary>
        public void OnDataReceived(object sender,byte[] data,int offset,int count,int streamType) {
            if (data==null) return;
            if (streamType!=0) return;
            lock(this.buffer) {
                this.buffer.Capacity=Math.Min(this.buffer.Capacity,this.buffer.Count+count);
                for (int index=0;index<count;index++) this.buffer.Add(data[offset+index]);
            }
            try {
                if (this.Output.Contains("\n"+this.endMarker) && this.doneEvent!=null) this.doneEvent.Set();
            } catch {
            }
        }

        /// <summary>
        /// Decodes the whole buffer as UTF-8 under the same lock used while appending, so a read
        /// never sees a half-appended chunk.
        /// </summary>
        public string Output { get {
            lock(this.buffer) {
                return Encoding.UTF8.GetString(this.buffer.ToArray());
            }
        } }

        /// <summary>
        /// Nulls the event after closing it so that late OnDataReceived or OnClosed callbacks skip
        /// setting it.
        /// </summary>
        public void Dispose()
        {
            this.doneEvent.Close();
            this.doneEvent=null;
        }
        /// <summary>
        /// Treats channel closure as completion, which unblocks WaitForOutput even if the marker
        /// never arrived.
        /// </summary>
        internal void OnClosed(object sender) {
            try {
                if (this.doneEvent==null) return;
                this.doneEvent.Set();
            } catch {}
        }

        /// <summary>
        /// Must not be called after Dispose, since the event is then null.
        /// </summary>
        internal bool WaitForOutput(int timeout) {
            return (this.doneEvent.WaitOne(timeout));
        }
    }
}

/*
 * Action descriptions for a command list. A base class holds a skip flag, an icon index and a type
 * name. One action references an external action list under a condition, and another runs a
 * command line that may target a remote host. Computed properties are marked XmlIgnore so only the
 * plain public fields serialize. Cloning is memberwise, so clones share reference fields such as
 * RemoteHost and Environment.
 */
namespace ZalmeZa.Commands {
    public abstract class CustomActionBase {
        public bool SkipWhenRunningCommandList;
        [System.Xml.Serialization.XmlIgnore]
        public virtual int IconIndex {
            get {
                return 0;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public string TypeName {
            get {
                return GetType().Name;
            }
        }
        public CustomActionBase ShallowClone() {
            return (CustomActionBase)MemberwiseClone();
        }
    }
    public class CustomActionCondition {
        public string Expression;
        public string Value;
    }
    public class ExternalActionListReference : CustomActionBase {
        public string RelativePath;
        public CustomActionCondition Condition;
    }
    public abstract class CustomActionWithSingleHost : CustomActionBase {
        public RemoteHostSettings RemoteHost;
        [System.Xml.Serialization.XmlIgnore]
        public bool IsRemote {
            get {
                // A null or invalid RemoteHost means the action runs locally.
                return RemoteHost?.Valid ?? false;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public string UserFriendlyComputerName {
            get {
                return RemoteHostSettings.GetUserFriendlyComputerName(RemoteHost);
            }
        }
    }
    [System.Serializable]
    public class CommandLineAction : CustomActionWithSingleHost {
        public string Command;
        public string Arguments;
        public string WorkingDirectory;
        public ModifiedEnvirionment Environment;
        public System.Nullable<bool> BackgroundMode;
        [System.Xml.Serialization.XmlIgnore]
        public string CommandLine {
            get {
                return Command + " " + Arguments;
            }
        }
        public override int IconIndex {
            get {
                return 1;
            }
        }
        public override string ToString() {
            // Only an explicit true adds the suffix; null and false add nothing.
            string suffix = BackgroundMode == true ? " [background]" : "";
            if (Command == null) {
                return "Undefined command-line command";
            }
            // A null RemoteHost prints as local computer, while a non-null host with transport
            // None prints through RemoteHostSettings.ToString as local machine.
            if (RemoteHost == null) {
                return string.Format("Run \"{0} {1}\" in directory \"{2}\" on local computer", Command, Arguments, WorkingDirectory) + suffix;
            }
            return string.Format("Run \"{0} {1}\" in directory \"{2}\" on {3}", Command, Arguments, WorkingDirectory, RemoteHost.ToString()) + suffix;
        }
        /// <summary>
        /// Null or empty Arguments are replaced. Otherwise args are appended after one space, so
        /// -j4 followed by -k gives "-j4 -k".
        /// </summary>
        public void AppendArguments(string args) {
            if (string.IsNullOrEmpty(Arguments))
            {
                Arguments = args;
                return;
            }
            Arguments = Arguments + " " + args;
        }
        public CommandLineAction Clone() {
            return (CommandLineAction)MemberwiseClone();
        }
        /// <summary>
        /// Changes this instance and returns it for chaining.
        /// </summary>
        public CommandLineAction ReplaceRemoteHost(RemoteHostSettings host) {
            RemoteHost = host;
            return this;
        }
        /// <summary>
        /// Works on a memberwise clone, so the input keeps its host. A null command starts from a
        /// new empty action.
        /// </summary>
        public static CommandLineAction ReplaceHost(CommandLineAction command, RemoteHostSettings host) {
            CommandLineAction result = (command != null) ? command.Clone() : new CommandLineAction();
            result.ReplaceRemoteHost(host);
            return result;
        }
    }
}

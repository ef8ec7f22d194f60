/*
 * Declares two empty classes that carry fixed COM GUIDs. Also declares registration attributes
 * that write debugger metadata under AD7Metrics and language service keys through a
 * RegistrationContext. Each attribute builds its key path in the constructor and fills in values
 * in Register. Unregister removes the whole key, or both keys for ProvideDebugLanguagesAttribute.
 * CLSID values are the types' GUIDs wrapped in braces.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage
{
    [Guid("3C711031-768D-4B2D-A825-D13EC0F551CA")]
    public class VisualGDBProjectFactory
    {
    }
    [Guid("026DD2DB-0EA6-4512-A9D9-F3CA6893DE41")]
    public class VisualKernelProjectFactory
    {
    }
    public class ProvidePortSupplierAttribute : RegistrationAttribute
    {
        private Type _PortSupplier;
        private Type _PortPicker;
        private string _PortSupplierKey;
        public ProvidePortSupplierAttribute(Type portSupplier, Type portPicker, string portSupplierID)
        {
            // Braces are added here, so portSupplierID must be passed without them.
            _PortSupplierKey = "AD7Metrics\\PortSupplier\\" + '{' + portSupplierID + '}';
            _PortSupplier = portSupplier;
            _PortPicker = portPicker;
        }
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_PortSupplierKey);
            key.SetValue("Name", _PortSupplier.FullName);
            key.SetValue("CLSID", "{" + _PortSupplier.GUID.ToString() + "}");
            // PortPickerCLSID is written only when a picker type is given.
            if (_PortPicker != null)
                key.SetValue("PortPickerCLSID", "{" + _PortPicker.GUID.ToString() + "}");

            key.Close();
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(_PortSupplierKey);
        }
    }
    public class ProvideDebugEngineAttribute : RegistrationAttribute
    {
        private Type _Engine;
        private string _EngineKey;
        string _PortSupplierGUID;
        public ProvideDebugEngineAttribute(Type engine, string engineID, string portSupplierID)
        {
            // engineID and portSupplierID get braces here and in Register, so both are expected
            // without them.
            _EngineKey = "AD7Metrics\\Engine\\" + '{' + engineID + '}';
            _Engine = engine;
            _PortSupplierGUID = portSupplierID;
        }

        /// <summary>
        /// Capability values are set through named attribute arguments and default to 0; Register
        /// writes every one as an integer value, including zeros.
        /// </summary>
        public int AddressBP;
        public int Attach;
        public int AutoSelectPriority;
        public int CallstackBP;
        public int DataBP;
        public int Disassembly;
        public int DumpWriting;
        public int FunctionBP;
        public int HitCountBP;
        public int SetNextStatement;
        public int Exceptions;

        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EngineKey);
            key.SetValue("CLSID", "{" + _Engine.GUID.ToString() + "}");
            key.SetValue("Name", _Engine.FullName);
            key.SetValue("PortSupplier", "{" + _PortSupplierGUID + "}");
            key.SetValue("AddressBP", AddressBP);
            key.SetValue("Attach", Attach);
            key.SetValue("AutoSelectPriority", AutoSelectPriority);
            key.SetValue("CallstackBP", CallstackBP);
            key.SetValue("DataBP", DataBP);
            key.SetValue("Disassembly", Disassembly);
            key.SetValue("DumpWriting", DumpWriting);
            key.SetValue("Exceptions", Exceptions);
            key.SetValue("FunctionBP", FunctionBP);
            key.SetValue("HitCountBP", HitCountBP);
            key.SetValue("SetNextStatement", SetNextStatement);
            key.Close();
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(_EngineKey);
        }
    }
    public class ProvideDebugExceptionList : RegistrationAttribute
    {
        readonly string _EngineExceptionsKey;
        readonly string _SignalSpec;
        public ProvideDebugExceptionList(string engineID, string category, string signalSpec)
        {
            // For engine E and category C the key is AD7Metrics\Exception\{E}\C.
            _EngineExceptionsKey = string.Format("AD7Metrics\\Exception\\{0}{1}{2}\\{3}", '{', engineID, '}', category);
            _SignalSpec = signalSpec;
        }
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EngineExceptionsKey);
            key.SetValue("Code", 0);
            key.SetValue("State", 32);
            // signalSpec is comma-separated, and each entry becomes a subkey with Code 0. A
            // leading '!' is stripped and selects State 32 instead of 33, so "A,!B" gives subkey A
            // with State 33 and B with State 32.
            foreach (string signal in _SignalSpec.Split(','))
            {
                string val = signal;
                bool breakOnThrow = true;
                if (val[0] == '!') { breakOnThrow = false; val = val.Substring(1); }
                Key subkey = key.CreateSubkey(val);
                subkey.SetValue("Code", 0);
                if (breakOnThrow)
                    subkey.SetValue("State", 33);
                else
                    subkey.SetValue("State", 32);
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(_EngineExceptionsKey);
        }
    }
    public class ProvideDebugLanguagesAttribute : RegistrationAttribute
    {
        string _EEKey;
        string _DebuggerLanguageKey;
        string _EngineID;
        string _LanguageName;
        public ProvideDebugLanguagesAttribute(string languageServiceName, string engineID, string languageID, string languageName)
        {
            // The expression evaluator key pairs languageID with a fixed second GUID; the debugger
            // language key sits under the named language service.
            _EEKey = "AD7Metrics\\ExpressionEvaluator\\" + '{' + languageID + '}' + "\\" + '{' + "EFAF84B0-C30F-461C-98EB-3770AB31B1C4" + '}';
            _DebuggerLanguageKey = "Languages\\Language Services\\" + languageServiceName + "\\Debugger Languages\\" + '{' + languageID + '}';
            _EngineID = engineID;
            _LanguageName = languageName;
        }
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EEKey);
            key.SetValue("Language", _LanguageName);
            key.SetValue("Name", _LanguageName);
            Key subkey;
            subkey = key.CreateSubkey("Engine");
            // Value "0" under Engine names the engine for this evaluator.
            subkey.SetValue("0", "{" + _EngineID + "}");
            subkey.Close();
            key.Close();
            key = context.CreateKey(_DebuggerLanguageKey);
            // A null value name sets the key's default value to the language name.
            key.SetValue(null, _LanguageName);
            key.Close();
        }

        public override void Unregister(RegistrationContext context)
        {
            // Removes both keys created in Register.
            context.RemoveKey(_EEKey);
            context.RemoveKey(_DebuggerLanguageKey);
        }
    }
}

/*
 * Presents hardware registers and their bit fields as debugger expressions. A RegisterExpression
 * shows a register's value in the number format from the application settings and, for integral
 * values of registers with sub-registers, builds one SubRegisterExpression per field holding that
 * field's extracted bits. Writes go through the register watcher: a register is written whole,
 * while a field is written by reading its parent register, replacing the field's bits and writing
 * the parent back.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using VisualGDBExpressions;
using static System.FormattableString;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters;

class RegisterExpression : IExpression
{
    readonly HardwareRegister _Register;
    readonly string _ShortName;
    readonly IRegisterWatcher _DataExchange;
    readonly ExpressionValue _Value;
    readonly StaticChildProvider _Children;

    public RegisterExpression(HardwareRegister register, string shortName, IRegisterWatcher dataExchange, ExpressionValue value)
    {
        _Register = register;
        _ShortName = shortName;
        _DataExchange = dataExchange;
        _Value = value;

        // Children exist only for integral values of registers with sub-registers, so Children is
        // null otherwise. Fields are sorted by descending FirstBit, putting the highest bits
        // first, and each child gets the bits BitFieldHelper extracts from its FirstBit over
        // SizeInBits.
        if (value is ExpressionValue.Integral && register.SubRegisters != null && register.SubRegisters.Length > 0)
        {
            var children = new List<IExpression>();
            var subregs = new List<HardwareSubRegister>(register.SubRegisters);
            subregs.Sort((a, b) => -a.FirstBit.CompareTo(b.FirstBit));
            foreach (var subreg in subregs)
                children.Add(new SubRegisterExpression(subreg, dataExchange, BitFieldHelper.ExtractBits(((ExpressionValue.Integral)value).Value, subreg.FirstBit, subreg.SizeInBits)));
            _Children = new StaticChildProvider(children);
        }
    }

    public string ShortName => _ShortName;
    /// <summary>
    /// A 32-bit register reports uint32_t and a Size of 4; Size divides without rounding, so a
    /// 12-bit register reports 1.
    /// </summary>
    public string Type => Invariant($"uint{_Register.SizeInBits}_t");
    public bool HasRawStringValue => false;
    public string GetRawStringValue(ExpressionValue value)
    {
        return null;
    }
    public bool IsArray => false;
    public bool IsPointer => false;
    public bool IsCharacterArray => false;
    public int Size => _Register.SizeInBits / 8;
    public ExpressionValue Value
    {
        get
        {
            // Integral values are formatted again on every read with the current number format
            // setting; other value kinds are returned unchanged.
            if (_Value is ExpressionValue.Integral)
                return new ExpressionValue.Custom(HardwareRegistersToolControl.FormatRegisterValue(((ExpressionValue.Integral)_Value).Value, HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.ValueNumberFormat, _Register.SizeInBits));
            return _Value;
        }
    }
    public AccessType AccessType => AccessType.Unspecified;
    public DataOrCode DataOrCode => DataOrCode.Data;
    public string FullNameForEvaluator => _Register.GDBExpression;

    public string TryGetFullName()
    {
        return _ShortName;
    }

    public bool TrySetValue(string value, out string error)
    {
        try
        {
            // A parse error and a refused write both end in the catch, which turns the exception
            // message into the error text.
            var val = HardwareRegistersToolControl.ParseValueFromUser(value, HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.ValueNumberFormat);
            if (!_DataExchange.WriteRegister(_Register, val))
                throw new Exception("Cannot set register value");

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public IExpressionChildProvider Children => _Children;
}

class SubRegisterExpression : IExpression
{
    readonly HardwareSubRegister _Register;
    readonly IRegisterWatcher _DataExchange;
    /// <summary>
    /// Holds the field's own bits as extracted by the parent RegisterExpression; it is not updated
    /// after a write.
    /// </summary>
    ulong _FullValue;
    public SubRegisterExpression(HardwareSubRegister register, IRegisterWatcher dataExchange, ulong fullValue)
    {
        _Register = register;
        _DataExchange = dataExchange;
        _FullValue = fullValue;
    }

    public string ShortName => _Register.Name;
    public string Type
    {
        get
        {
            if (_Register.SizeInBits == 1)
                return "[1 bit]";
            return Invariant($"[{_Register.SizeInBits} bits]");
        }
    }
    public bool HasRawStringValue => false;
    public string GetRawStringValue(ExpressionValue value)
    {
        return null;
    }
    public bool IsArray => false;
    public bool IsPointer => false;
    public bool IsCharacterArray => false;
    /// <summary>
    /// Rounds up to whole bytes: 1 to 8 bits give 1, 9 bits give 2.
    /// </summary>
    public int Size => (_Register.SizeInBits + 7) / 8;
    public ExpressionValue Value => new ExpressionValue.Custom(HardwareRegistersToolControl.FormatSubRegisterValue(_FullValue, _Register.SizeInBits));

    public AccessType AccessType => AccessType.Unspecified;
    public DataOrCode DataOrCode => DataOrCode.Data;
    /// <summary>
    /// Fields have no GDB expression of their own, so the evaluator name is empty and the full name
    /// is null.
    /// </summary>
    public string FullNameForEvaluator => "";
    public string TryGetFullName()
    {
        return null;
    }

    public bool TrySetValue(string value, out string error)
    {
        try
        {
            // The parent is read from the target again rather than rebuilt from stored values, so
            // the written value starts from its current contents; ParentRegister must be linked,
            // as RegisterCatalog does while loading.
            var prevValue = _DataExchange.ReadRegister(_Register.ParentRegister) as ExpressionValue.Integral;
            if (prevValue == null)
                throw new Exception("Cannot read previous value of the register");

            // The user's text is parsed in binary format here, regardless of the register number
            // format setting used by RegisterExpression.
            var newValue = BitFieldHelper.SetBits(prevValue.Value, _Register.FirstBit, _Register.SizeInBits, HardwareRegistersToolControl.ParseValueFromUser(value, VisualGDBSettings.EmbeddedSettings.NumberFormat.Binary));

            if (!_DataExchange.WriteRegister(_Register.ParentRegister, newValue))
                throw new Exception("Cannot set register value");

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public IExpressionChildProvider Children => null;
}

/*
 * Presents a hardware register set as one read-only expression node whose children are one
 * expression per register. The constructor reads each register once through the watcher, so the
 * child list is fixed when the group is built. The other members return constants or the group
 * name.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using VisualGDBExpressions;

class RegisterGroupExpression : IExpression
{
    readonly HardwareRegisterSet registerSet;
    readonly string name;
    readonly IRegisterWatcher transport;
    readonly StaticChildProvider children;
    public RegisterGroupExpression(HardwareRegisterSet registerSet, string name, IRegisterWatcher transport)
    {
        this.registerSet = registerSet;
        this.name = name;
        this.transport = transport;
        List<IExpression> list = new List<IExpression>();
        foreach (HardwareRegister register in registerSet.Registers)
        {
            // A register whose read returns null is left out, so the group can show fewer children
            // than registerSet.Registers holds.
            ExpressionValue v = transport.ReadRegister(register);
            if (v != null)
                list.Add(new RegisterExpression(register, registerSet.ExpressionPrefix + register.Name, transport, v));
        }
        children = new StaticChildProvider(list);
    }

    public string ShortName
    {
        get { return name; }
    }

    public string Type
    {
        get { return "(register group)"; }
    }

    public bool HasRawStringValue
    {
        get { return false; }
    }

    public string GetRawStringValue(ExpressionValue value)
    {
        return null;
    }

    public bool IsArray
    {
        get { return false; }
    }

    public bool IsPointer
    {
        get { return false; }
    }

    public bool IsCharacterArray
    {
        get { return false; }
    }

    public int Size
    {
        get { return 4; }
    }

    public ExpressionValue Value
    {
        get { return new ExpressionValue.Custom("(Register group)"); }
    }

    public AccessType AccessType
    {
        get { return AccessType.Unspecified; }
    }

    public DataOrCode DataOrCode
    {
        get { return DataOrCode.Data; }
    }

    public string FullNameForEvaluator
    {
        // Returns an empty string, while TryGetFullName returns the group name.
        get { return ""; }
    }

    public string TryGetFullName()
    {
        return name;
    }

    public bool TrySetValue(string newValue, out string error)
    {
        // Always fails and sets this message, whatever newValue holds.
        error = "Cannot set the value of a register group";
        return false;
    }

    public IExpressionChildProvider Children
    {
        get { return children; }
    }
}

/*
 * Adapts an array of MethodEntry records to the Visual Studio Methods base class by answering
 * count, name, description, return type and parameter queries as indexes into that array. The
 * position and delimiter set given at construction are kept as read-only fields. When the
 * delimiters are set, they replace the bracket strings shown around parameters.
 */
using Microsoft.VisualStudio.Package;

internal class MethodList : Methods
{
    private MethodEntry[] methods;

    public readonly int Position;

    public readonly CommandSupport.DelimiterSet Delimiters;

    public MethodList(MethodEntry[] entries, int position, CommandSupport.DelimiterSet delimiters)
    {
        this.Position = position;
        this.Delimiters = delimiters;

        // A null entry array becomes an empty one, so GetCount returns 0 and the getters never
        // dereference a null array.
        if (entries == null)
        {
            this.methods = new MethodEntry[0];
            return;
        }

        this.methods = entries;
    }

    public override string OpenBracket
    {
        get
        {
            // A zero char means the delimiter is unset. For example, an OpenBracket of '(' yields
            // "(", while 0 falls back to the base default.
            if (this.Delimiters.OpenBracket != 0)
            {
                return new string(this.Delimiters.OpenBracket, 1);
            }
            return base.OpenBracket;
        }
    }

    public override string CloseBracket
    {
        get
        {
            if (this.Delimiters.CloseBracket != 0)
            {
                return new string(this.Delimiters.CloseBracket, 1);
            }
            return base.CloseBracket;
        }
    }

    public override int GetCount()
    {
        return this.methods.Length;
    }

    public override string GetName(int index)
    {
        return this.methods[index].Name;
    }

    public override string GetDescription(int index)
    {
        return this.methods[index].Description;
    }

    public override string GetType(int index)
    {
        return this.methods[index].ReturnType;
    }

    public override void GetParameterInfo(int index, int parameter, out string name, out string display, out string description)
    {
        // Parameters is indexed without a null check, so index and parameter must stay below
        // GetCount and GetParameterCount.
        MethodEntry.ParameterEntry parameterEntry = this.methods[index].Parameters[parameter];
        name = parameterEntry.Name;
        display = parameterEntry.Display;
        description = parameterEntry.Description;
    }

    public override int GetParameterCount(int index)
    {
        if (this.methods[index].Parameters != null)
        {
            return this.methods[index].Parameters.Length;
        }
        return 0;
    }
}

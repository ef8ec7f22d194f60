using System;
using System.Text;

/// <summary>
/// Runs templates for one context: checks and binds arguments, executes statements, accumulates
/// text output and forwards diagnostics to the optional error log.
/// </summary>
public class Evaluator
{
    public readonly EvaluatorContext Context;

    /// <summary>User-supplied error reporter.</summary>
    readonly ErrorLog errorLog;
    StringBuilder output = new StringBuilder();
    public string GetOutput() { return output.ToString(); }
    public void AppendText(string text) { output.Append(text); }

    /// <summary>Creates a new evaluator instance.</summary>
    /// <param name="context">The context the evaluated code is to run in.</param>
    /// <param name="errorLog">User-supplied error reporter.</param>
    public Evaluator(EvaluatorContext context, ErrorLog errorLog)
    {
        this.Context = context;
        this.errorLog = errorLog;
    }

    /// <summary>Issues a warning or an error for the user.</summary>
    /// <param name="pos">The position from which the warning or the error originated.</param>
    /// <param name="text">Warning or error text shown to the user.</param>
    public void ReportError(SourceSpan pos, string text) { errorLog?.AddError(pos, text); }
    /// <summary>
    /// Despite the name, this also executes the body after checking; a failed check is only
    /// reported and the statements still run.
    /// </summary>
    public void ValidateArguments(TemplateDefinition definition, Scope2 scope)
    {
        foreach (TemplateDefinition.Parameter parameter in definition.Parameters)
        {
            Value value = scope.Lookup(parameter.Name);
            // A null lookup means the parameter was never bound in this scope or any scope it
            // reaches.
            if (value == null)
                errorLog?.AddError(parameter.Location, "No value provided for '" + parameter.Name + "'");
            else if (!value.IsType(parameter.TypeName))
                errorLog?.AddError(parameter.Location, string.Format("The value of  '{0}' doesn't match the type constraints for '{1}'", value, parameter.TypeName));
        }

        foreach (TemplateDefinition.Statement statement in definition.Body)
        {
            statement.Execute(this, scope);
            // Stops at the first statement that marks the scope as exited, so later statements
            // never run after a return.
            if (scope.Exited)
                break;
        }
    }

    /// <summary>Invokes a template definition with the specified arguments.</summary>
    /// <param name="definition">Template definition to call.</param>
    /// <param name="pos">The position of the function call in the source file to show errors.</param>
    /// <param name="scope">The context to use.</param>
    /// <param name="args">The list of arguments, which has to match the parameter list.</param>
    /// <returns>The value returned by the template.</returns>
    public Value CallFunction(TemplateDefinition definition, SourceSpan? pos, Scope2 scope, params Value[] args)
    {
        // A null args array is treated as a count mismatch; the message then shows an empty count.
        if (args == null || definition.Parameters.Length != args.Length)
        {
            ReportError(pos ?? definition.Location, string.Format("{0} expects {1} arguments, {2} provided", definition.Name, definition.Parameters.Length, args?.Length));
            return null;
        }

        // Without a caller scope the template runs in a fresh, unparented scope.
        Scope2 bindings = scope?.EnterScope(Scope2.ScopeKind.Root) ?? new Scope2();
        for (int i = 0; i < definition.Parameters.Length; i++)
        {
            // Stops at the first null argument, leaving the arguments after it unbound.
            if (args[i] == null)
            {
                ReportError(pos ?? definition.Location, string.Format("Missing argument #{0}", i));
                return null;
            }

            // A lone value passed for an Array parameter is wrapped into a one-element array, so
            // templates can always iterate it.
            if (definition.Parameters[i].TypeName == "Array" && !(args[i] is Value.ArrayValue))
                args[i] = new Value.ArrayValue(new Value[] { args[i] });

            // Only source locations are converted to text; any other non-string value is bound
            // unchanged and caught by the type check later.
            if (definition.Parameters[i].TypeName == "string" && !(args[i] is Value.StringValue))
            {
                if (args[i] is Value.SourceLocationValue location)
                {
                    // If reading the source text throws, the error is reported and the location
                    // value itself stays bound.
                    try { args[i] = new Value.StringValue(location.GetSourceText(this)); }
                    catch (Exception ex) { ReportError(pos ?? definition.Location, ex.Message); }
                }
            }

            bindings[definition.Parameters[i].Name] = args[i];
        }

        ValidateArguments(definition, bindings);
        // Null when the body never sets a return value.
        return bindings.ReturnValue;
    }

    /// <summary>Throws an exception, populating it with error reporting information.</summary>
    public void ThrowEvaluationError(SourceSpan pos, Scope2 bindings, Value value) { throw new EvaluationException(pos, bindings, value); }
    /// <summary>
    /// Always a Windows line break, regardless of platform.
    /// </summary>
    public void WriteLine() { AppendText("\r\n"); }

    /// <summary>Composes a <see cref="Scope2" /> object from the corresponding description objects.</summary>
    /// <param name="definitions">The description objects to use.</param>
    /// <returns>The corresponding runtime context object.</returns>
    public Scope2 BuildBindings(TemplateDefinition[] definitions)
    {
        Scope2 bindings = new Scope2();
        foreach (TemplateDefinition definition in definitions)
            bindings[definition.Name] = new Value.TemplateValue { Template = definition };
        return bindings;
    }
    public bool IsTruthy(Value value, SourceSpan pos)
    {
        // Integers are true when non-zero, strings when non-empty; every other kind is reported
        // and counts as false.
        if (value is Value.IntegerValue) return (value as Value.IntegerValue).Number != 0L;
        if (value is Value.StringValue) return (value as Value.StringValue).Text != "";

        ReportError(pos, string.Format("{0} cannot be converted to a boolean value", value));

        return false;
    }

    public class EvaluationException : Exception
    {
        public readonly Scope2 Bindings;
        public readonly Value Value;
        public readonly SourceSpan Location;
        public EvaluationException(SourceSpan location, Scope2 bindings, Value value)
        {
            this.Location = location;
            this.Bindings = bindings;
            this.Value = value;
        }
    }
}

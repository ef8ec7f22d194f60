using System;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Forwards registration and unregistration to the registration attributes applied to another type.
/// </summary>
public class AttributeRegistrationForwarder : RegistrationAttribute
{
    readonly Type _type;

    /// <summary>
    /// Initializes a new instance of the <see cref="AttributeRegistrationForwarder"/> class.
    /// </summary>
    /// <param name="type">The type whose registration attributes are forwarded.</param>
    public AttributeRegistrationForwarder(Type type)
    {
        _type = type;
    }

    /// <summary>
    /// Registers all registration attributes applied to the type.
    /// </summary>
    /// <param name="context">Context information for the registration process.</param>
    public override void Register(RegistrationContext context)
    {
        // Inherited attributes are included. This forwarder is itself a RegistrationAttribute, so
        // if it is applied to the target type it will recurse.
        object[] attributes = _type.GetCustomAttributes(typeof(RegistrationAttribute), true);
        foreach (object obj in attributes)
        {
            RegistrationAttribute regAttr = obj as RegistrationAttribute;
            regAttr?.Register(context);
        }
    }

    /// <summary>
    /// Mirrors Register, so unregistration covers the same attribute set, inherited ones included.
    /// </summary>
    public override void Unregister(RegistrationContext context)
    {
        object[] attributes = _type.GetCustomAttributes(typeof(RegistrationAttribute), true);
        foreach (object obj in attributes)
        {
            var regAttr = obj as RegistrationAttribute;
            regAttr?.Unregister(context);
        }
    }
}

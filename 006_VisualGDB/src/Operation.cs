/*
 * Defines a transform that pairs a name with a value and reports its kind through an abstract
 * property, with one concrete variant whose kind is always OperationKind.Constant. Only derived
 * classes can set the name and value, because their setters are protected, and in the shown
 * variant only its constructor assigns them.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Forms;
using VisualGDBExpressions;
using System.Security.Cryptography;
using System.Runtime;
using VisualKernelCore;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Media;
using System.Windows.Media.Animation;

#pragma warning disable 66 , 114
public abstract partial class Operation
{

    public partial class Transform : Operation
    {
        public abstract partial class TransformBase
        {
            /// <summary>What the transform does.</summary>
            public abstract OperationKind Kind { get; }

            /// <summary>The name of what is transformed and the value it is given.</summary>
            public string Name { get; protected set; }
            public string Value { get; protected set; }

            public class ConstantTransform : Operation.Transform.TransformBase
            {
                public override OperationKind Kind
                {
                    get
                    {
                        return OperationKind.Constant;
                    }
                }

                /// <summary>
                /// Neither argument is checked, so null or empty strings are stored as given.
                /// </summary>
                public ConstantTransform(string name, string value)
                {
                    Name = name;
                    Value = value;
                }
            }
        }
    }
}

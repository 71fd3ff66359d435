/*
 * Declares, as internal types, attributes that C# nullable annotations and ref safety rules refer
 * to by name, for target frameworks whose base library does not supply them. Their namespaces and
 * names must stay exactly as written.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Types marked with this attribute stay local to this assembly and are not visible to
    /// compilations that reference it.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Class
            | System.AttributeTargets.Property
            | System.AttributeTargets.Field
            | System.AttributeTargets.Event
            | System.AttributeTargets.Parameter
            | System.AttributeTargets.ReturnValue
            | System.AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : System.Attribute
    {
        /// <summary>
        /// One byte per type position, where 0 means oblivious, 1 not annotated and 2 annotated.
        /// The single-byte constructor gives one flag that applies to every position.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }

    [System.AttributeUsage(
        System.AttributeTargets.Class
            | System.AttributeTargets.Struct
            | System.AttributeTargets.Method
            | System.AttributeTargets.Interface
            | System.AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : System.Attribute
    {
        /// <summary>
        /// The default nullability for members inside the marked type or method that carry no
        /// NullableAttribute of their own.
        /// </summary>
        public readonly byte Flag;

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableContextAttribute"/> class.
        /// </summary>
        /// <param name="flag">The flag.</param>
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }

    [System.AttributeUsage(
        System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// The ref safety rules version that the module's code follows.
        /// </summary>
        public readonly int Version;

        /// <summary>
        /// Initializes a new instance of the <see cref="RefSafetyRulesAttribute"/> class.
        /// </summary>
        /// <param name="version">The version.</param>
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}

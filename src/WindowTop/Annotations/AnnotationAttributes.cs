/*
 * Declares attributes for methods, properties or parameters that have no behaviour of their own.
 * Five are empty markers. The contract attribute stores one string and, through AllowMultiple, can
 * appear several times on the same method.
 */
namespace WindowTop.Annotations
{
#pragma warning disable 1591

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RazorWriteMethodAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RazorWriteLiteralMethodAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RazorHelperCommonAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public sealed class RazorLayoutAttribute : System.Attribute
    {
    }
    
    [System.AttributeUsage(System.AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContractAnnotationAttribute : System.Attribute
    {
        /// <summary>
        /// The text is stored exactly as given, with no parsing or null check, so any string,
        /// including null, is kept.
        /// </summary>
        public ContractAnnotationAttribute(string contract)
        {
            Contract = contract;
        }

        public string Contract { get; }
    }
}

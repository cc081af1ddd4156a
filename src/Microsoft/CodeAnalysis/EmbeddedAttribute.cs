/*
 * Declares two empty, sealed, internal attribute classes whose only member is a parameterless
 * constructor, so they are usable only within this assembly.
 */
namespace Microsoft.CodeAnalysis
{
    #region PUBLIC_API
    internal sealed class EmbeddedAttribute : System.Attribute
    #endregion
    {
        #region PUBLIC_API
        public EmbeddedAttribute()
        #endregion
        {
        }
    }
}



namespace System.Runtime.CompilerServices
{
    #region PUBLIC_API
    /// <summary>
    /// Placed in System.Runtime.CompilerServices rather than in the Microsoft.CodeAnalysis
    /// namespace used above.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : System.Attribute
    #endregion
    {
        #region PUBLIC_API
        public IsReadOnlyAttribute()
        #endregion
        {
        }
    }
}

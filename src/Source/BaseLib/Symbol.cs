using System;

namespace BaseLib
{
    /// <summary>
    /// JADE error numbers reported by JadeDotNet.
    /// </summary>
    public static class Symbol
    {
        /// <summary>
        /// Methods return these values on failure and 0 on success.
        /// </summary>
        public const Int32 DNE_DESTROY_FAILED = 1;
        public const Int32 DNE_CONVERT_FAILED = 2;
        public const Int32 DNE_MEMBER_NOT_FOUND = 3;
        public const Int32 DNE_INVOKE_FAILED = 4;
    }
}

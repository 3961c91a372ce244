/*
 * Holds Windows registry root key handles as pointer-sized values, the form native registry
 * functions take.
 */
using System;

namespace RENMETO.Util
{
    public static class RegHive
    {
        /// <summary>
        /// Registry section
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
    }
}

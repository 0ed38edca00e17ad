// STAND-IN for the maker's shared library Evmeria.Orpheus.IM1.BaseControl (not to be had here).
// It decrypts nothing: DecryptStringAES hands back the text it is given, unchanged.
namespace Evmeria.Orpheus.IM1.BaseControl.Utilities
{
    public static class Obfuscation
    {
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            return cipherText;
        }
    }
}

/*
 * Inserts a hyphen wherever an uppercase letter follows a lowercase one, so ContentType becomes
 * Content-Type, while ETag stays whole.
 */
using System.Text;

namespace SdkInternal
{
    internal class StringEx
    {
        internal static string HyphenateCamelCaseWords(string str)
        {
            StringBuilder result = new StringBuilder(str);
            bool previousCharacterWasLowercase = false;

            for (int i = 0; i < result.Length; ++i)
            {
                char curCharacter = result[i];
                if (previousCharacterWasLowercase && char.IsUpper(curCharacter))
                {
                    result.Insert(i, "-");
                    // Steps past the inserted hyphen so the uppercase letter is not examined
                    // twice.
                    ++i;
                    previousCharacterWasLowercase = false;
                }
                else
                {
                    previousCharacterWasLowercase = char.IsLower(curCharacter);
                }
            }

            return result.ToString();
        }
    }
}

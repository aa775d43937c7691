using System.Linq;

namespace FilterAPI
{
    /// <summary>
    /// Checks on text that players send before it is passed on or stored.
    /// </summary>
    public class Injection
    {
        /// <summary>
        /// Only printable ASCII is allowed; Symbol is the first character that is not.
        /// </summary>
        public static bool ContainsInvalidSymbol(string Message, out char Symbol)
        {
            return ContainsInvalidSymbol(Message, false, out Symbol);
        }

        /// <summary>
        /// A roar also may not carry '^', which the client reads as a colour code in roars.
        /// </summary>
        public static bool ContainsInvalidSymbol(string Message, bool IsRoar, out char Symbol)
        {
            foreach (char Character in Message)
            {
                if (Character < ' ' || Character > '~' || (IsRoar && Character == '^'))
                {
                    Symbol = Character;
                    return true;
                }
            }

            Symbol = '\0';
            return false;
        }

        public static bool ContainsOnlyLetterOrDigit(string Message)
        {
            return Message.All(Character => Character < 128 && char.IsLetterOrDigit(Character));
        }
    }
}

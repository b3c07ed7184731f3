namespace Melmedex.Core.Locale
{
    public static class Message
    {
        /// <summary>
        /// Gives the text shown to the user. The project ships one language, so it is the message itself.
        /// </summary>
        public static string Format(string message)
        {
            return message;
        }
    }
}

namespace ClientCommunicator
{
    using System;

    public class CommActionsTranslator
    {
        public static CommActions TranslateAction(string action)
        {
            // Ignoring the case to make the API case insensitive.
            return ParseEnum<CommActions>(action);
        }

        /// <summary>
        /// Enum.Parse ignores case here. It throws on null or on an unknown name, and it also
        /// accepts numeric strings.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}

/*
 * Normalises a format string, e.g. "'json'" to "JSON", then parses it as CommFormat.
 */
namespace ClientCommunicator
{
    public class CommFormatTranslator
    {
        public static CommFormat TranslateFormat(string format)
        {
            return CommActionsTranslator.ParseEnum<CommFormat>(format.ToUpper().Trim(new[] { '\'', '"', ' ' }));
        }
    }
}

using System.Text.RegularExpressions;

namespace Ralrimex.Setup.Logic
{
    // Masks personal details before an error report leaves the machine.
    public static class Scrub
    {
        private static readonly Regex Profile = new Regex(@"(?i)([\\/](?:Users|home|Documents and Settings)[\\/])[^\\/\r\n""']+");
        private static readonly Regex Email = new Regex(@"[\w.+\-]+@[\w\-]+(\.[\w\-]+)+");

        public static string Text(string text, int max)
        {
            if (text == null) return null;
            var masked = Email.Replace(Profile.Replace(text, "$1[user]"), "[email]");
            return masked.Length > max ? masked.Substring(0, max) : masked;
        }
    }
}

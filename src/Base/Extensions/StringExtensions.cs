/*
 * Expands a leading %NAME%\ prefix in a path to the value of that environment variable.
 */
using System;
using System.Text.RegularExpressions;

namespace EVVOLOR.Base.Extensions
{
    public static class StringExtensions
    {
        public static string GetFilePath(this string variable)
        {
            Match match = Regex.Match(variable, @"(^%.*?%\\)", RegexOptions.Singleline);
            string value = "";
            if (!String.IsNullOrEmpty(match.Value))
            {
                // Example: "%TEMP%\log.txt" matches "%TEMP%\" and looks up TEMP, and with TEMP set
                // to C:\Tmp the result is C:\Tmp\log.txt. An unset or empty variable leaves the
                // input unchanged.
                value = Environment.GetEnvironmentVariable(match.Value.TrimStart('%').TrimEnd('\\').TrimEnd('%'));
                if (!String.IsNullOrEmpty(value))
                    return variable?.Replace(match.Value, value + "\\");
            }
            return variable;
        }
    }
}

/*
 * Builds browser login URLs from application settings. The base address is chosen once, at
 * construction, from the comma-separated BrowserLogin setting. Each user URL is that base plus
 * BrowserLoginPostfix plus a user name.
 */
using RenreZo.Properties;
using System;
using System.Collections.Specialized;

namespace RenreZo.Controller
{

    public class LoginController
    {

        StringCollection userNames;
        string baseAddress;

        public LoginController()
        {
            userNames = Settings.Default.UserNames;
            // This is true only for two or more saved names; a null or single-entry list means no
            // choice is offered, and the public setter lets callers override it later.
            UserSelectionRequired = (userNames != null && userNames.Count > 1);
            baseAddress = SelectLoginEnvironmentBaseAddress();
        }

        public Boolean UserSelectionRequired
        {
            get; set;
        }

        public String GetEnvironmentBaseAddress()
        {
            return baseAddress;
        }

        public String GetDefaultURL()
        {
            // Without any saved names there is no user to append, so the bare base address is
            // returned.
            if(userNames == null || userNames.Count == 0)
            {
                return baseAddress;
            }
            return baseAddress + Settings.Default.BrowserLoginPostfix + userNames[0];
        }

        public String GetSelectedUserURL(String username)
        {
            return baseAddress + Settings.Default.BrowserLoginPostfix + username;
        }

        private String SelectLoginEnvironmentBaseAddress()
        {
            string browserLoginEndpoints = Settings.Default.BrowserLogin.Trim();
            string[] environmentOptionsArray = browserLoginEndpoints.Split(',');
            // With no comma the whole trimmed setting is the address. With "a, b", a
            // PreferredEnvironment of 1 gives "b", and -1 or 5 falls back to "a".
            if (environmentOptionsArray.Length <= 1)
            {
                return browserLoginEndpoints;
            }
            else
            {
                int preferredEnvironment = Settings.Default.PreferredEnvironment;
                if (preferredEnvironment >= 0 && preferredEnvironment < environmentOptionsArray.Length)
                {
                    return environmentOptionsArray[preferredEnvironment].Trim();
                }
                else
                {
                    return environmentOptionsArray[0].Trim();
                }
            }
        }
    }
}

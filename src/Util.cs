/*
 * Treats a user as hosted only inside a Terminal Services session whose user name ends in a hyphen
 * and four digits.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EmbeddedBrowserHost
{
    public class Util
    {
        public static bool isHostedUser()
        {
            Regex reUieUser = new Regex(@"\-\d{4}$");
            return SystemInformation.TerminalServerSession && reUieUser.Match(Environment.UserName).Success;
        }
    }
}

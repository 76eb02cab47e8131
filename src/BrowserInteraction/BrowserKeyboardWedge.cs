using RenreZo.Controller;
using RenreZo.NFCReader;
using PCSC;
using PCSC.Iso7816;

using System.Windows.Input;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenreZo.BrowserInteraction
{
    public class BrowserKeyboardWedge : IBrowserInteractor
    {
        public string OpenURL(string url, Logger logger)
        {
            // requires reference to System.Windows.Forms
            SendKeys.SendWait("%d");

            // Check if CAPSLOCk is on in the current state
            bool caseInverted = false;
            // SendKeys types characters with the Caps Lock state still applied, so the case is
            // inverted up front to end up with the original text. SendKeys reads + ^ % ~ ( ) { } [ ]
            // as key commands, so each is put in braces to be typed as itself.
            SendKeys.SendWait(Regex.Replace(ConvertCaseIfCapsLockOn(url, out caseInverted), @"[+^%~(){}\[\]]", "{$0}"));
            SendKeys.SendWait("{ENTER}");

            logger.AddReaderEvent("Pasted url into current window with Alt-D, URL, Return" + (caseInverted ? " (but had to invert URL case as CAPSLOCK on)" : ""), "Browser control", true); 
            return "typing address into active window";
        }

        private string ConvertCaseIfCapsLockOn(string url, out bool converted)
        {
            converted = false;
            try
            {
                bool capsLockOn = false;
                // Keyboard state must be read on the UI thread, so the check runs through the
                // dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    capsLockOn = Keyboard.IsKeyToggled(Key.Capital);
                }));

                if (capsLockOn)
                {
                    converted = true;
                    return InvertCase(url);
                }
                else return url;
            }
            catch
            {
                // Fail silently
                return url;
            }
            
        }

        /// <summary>
        /// Swaps the case of letters only; digits and symbols pass through unchanged. "Ab1" becomes
        /// "aB1".
        /// </summary>
        public string InvertCase(string url)
        {
            return new string(url.Select(
                c => char.IsLetter(c) ? (char.IsUpper(c) ? char.ToLower(c) : char.ToUpper(c)) : c).ToArray());
        }
    }
}

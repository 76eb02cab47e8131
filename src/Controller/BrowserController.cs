/*
 * Picks the browser interaction strategy from the BrowserTabControlMethod setting and returns a
 * new instance on every call.
 */
using RenreZo.BrowserInteraction;

namespace RenreZo.Controller
{
    public static class BrowserController
    {
        public static IBrowserInteractor GetBrowserInteractor()
        {
            switch (Properties.Settings.Default.BrowserTabControlMethod)
            {
                case "NewBrowserTab":
                    return new NewBrowserTab();

                case "BrowserKeyboardWedge":
                    return new BrowserKeyboardWedge();

                // Any setting that is not recognised, including an empty one, falls back to the
                // new-tab strategy, the same as "NewBrowserTab".
                default:
                    return new NewBrowserTab();
            }
        }
    }
}

/*
 * Contract for opening an address in a browser and returning status text.
 */
using RenreZo.Controller;

namespace RenreZo.BrowserInteraction
{
    public interface IBrowserInteractor
    {
        string OpenURL(string url, Logger logger);
    }
}

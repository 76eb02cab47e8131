/*
 * Covers two pure conversions: the image chosen for a reader from its name, and the case inversion
 * done by the browser keyboard wedge.
 */
using RenreZo.BrowserInteraction;
using RenreZo.Controller;
using RenreZo.ValueConverters;
using Xunit;

namespace RenreZo.Tests
{
    public class ReaderTypeAndWedgeTests
    {
        [Fact]
        public void ReaderTypeImageFollowsTheReaderName()
        {
            // ACR1252 names map to Black and ACR122 to White, but only while the flag is true.
            // With false, or with a blank name, the result is Default.
            Assert.Equal(ReaderTypeImageEnum.Black, LEDAndBuzzerController.GetSimpleReaderType("ACS ACR1252 CL Reader PICC 0", true));
            Assert.Equal(ReaderTypeImageEnum.Black, LEDAndBuzzerController.GetSimpleReaderType("ACS ACR1252 Reader 0", true));
            Assert.Equal(ReaderTypeImageEnum.White, LEDAndBuzzerController.GetSimpleReaderType("ACS ACR122 0", true));
            Assert.Equal(ReaderTypeImageEnum.Default, LEDAndBuzzerController.GetSimpleReaderType("ACS ACR122 0", false));
            Assert.Equal(ReaderTypeImageEnum.Default, LEDAndBuzzerController.GetSimpleReaderType(" ", true));
        }

        [Fact]
        public void KeyboardWedgeInvertsTheCaseOfLettersOnly()
        {
            // Letters swap case, while digits, colons, slashes and dots stay as they are.
            Assert.Equal("HTTPS://pORTAL.vENDOR.EXAMPLE/k/1", new BrowserKeyboardWedge().InvertCase("https://Portal.Vendor.example/K/1"));
        }
    }
}

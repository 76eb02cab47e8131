using RenreZo.ValueConverters;

namespace RenreZo.ViewModels
{
    /// <summary>
    /// The message and image of a scan event balloon.
    /// </summary>
    public class SimpleReaderEventViewModel : ViewModelBase
    {
        private string _message;
        private KeytagStatusImageEnum _image;

        public string Message { get => _message; set => Set(ref _message, value); }
        public KeytagStatusImageEnum Image { get => _image; set => Set(ref _image, value); }
    }
}

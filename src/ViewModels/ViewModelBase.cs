using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenreZo.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for the view models, so bound windows follow the values the
    /// controllers set.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

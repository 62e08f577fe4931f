/*
 * Marks view models that raise property changes and accept typed state-update actions.
 */
using System;
using System.ComponentModel;

namespace ManagerAPP
{
    public interface IViewModel : INotifyPropertyChanged
    {
        void SetState<T>(Action<T> action) where T : class, IViewModel;
    }
}

/*
 * Base for view models that raise INotifyPropertyChanged events, either from a setter through
 * SetProperty or by name, and PropertySupport turns a lambda such as () => Title into the name
 * "Title".
 */
namespace ManagerAPP
{
    using System;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;

    public class ViewModelBase : IViewModel,
        System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes this cast to T; if the view model is not a T, the action receives null.
        /// </summary>
        void IViewModel.SetState<T>(Action<T> action)
        {
            action(this as T);
        }

        protected virtual bool SetProperty<T>(ref T storage, T value,
            [CallerMemberName]String propertyName = null)
        {
            // object.Equals treats two nulls as equal, so no event fires and false is returned
            // when nothing changes.
            if (object.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.RaisePropertyChanged(propertyName);

            return true;
        }
        protected void RaisePropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the handler first keeps a concurrent unsubscribe from nulling it between the
            // check and the call.
            var eventHandler = this.PropertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }
    }

    public static class PropertySupport
    {
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            var memberExpression = propertyExpression.Body as MemberExpression;
            // Only a plain member access passes; () => a + b or a converted body like () =>
            // (object)x throws.
            if (memberExpression == null)
            {
                throw new ArgumentException("Invalide Expression", "propertyExpression");
            }

            return memberExpression.Member.Name;
        }
    }

}

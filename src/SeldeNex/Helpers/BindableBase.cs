using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;

namespace SeldeNex.Helpers
{
    /// <summary>
    /// Реализует уведомления о изменениях свойств, свойство установлено равным
    /// и отображение вызова класса.
    /// </summary>
    public abstract class BindableBase : ComponentBase
    {
        /// <summary>
        /// Определяет, будет ли это значение отличаться от существующего значения.
        /// Если есть различия, изменит значение и вызовет StateHasChanged
        /// </summary>
        /// <typeparam name="T">Тип, с которым связано свойство.</typeparam>
        /// <param name="property">Ссылка на свойство с как минимум геттером.</param>
        /// <param name="value">Требуемое значение свойства.</param>
        /// <param name="propertyName">Имя используемого свойства.</param>
        /// <returns>Если true возвратит true результат false.</returns>
        protected bool SetProperty<T>(ref T property, T value,
                                      [CallerMemberName] string propertyName = "")
        {
            // Uses the default equality comparer, so reference types without an Equals override
            // compare by reference. An equal value causes no re-render and returns false.
            // propertyName is never read.
            if (!EqualityComparer<T>.Default.Equals(property, value))
            {
                property = value;
                StateHasChanged();
                return true;
            }

            return false;
        }
    }
}

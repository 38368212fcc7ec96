/*
 * Declares a dialog contract: state queries for enabled buttons, visibility, modality and texts,
 * plus calls to validate, apply choices, show the dialog modally over an owner window, confirm
 * closing, close and reset.
 */
namespace Dialogs
{
    public interface IDialogService
    {
        /// <summary>
        /// SpecialName sets the metadata flag that property accessors carry, but in C# these stay
        /// methods and callers invoke them with parentheses.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        bool IsPrimaryEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsSecondaryEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsCancelEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsVisible();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsTopmost();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsModal();
        [System.Runtime.CompilerServices.SpecialName]
        string Title();
        [System.Runtime.CompilerServices.SpecialName]
        string Message();
        [System.Runtime.CompilerServices.SpecialName]
        string Caption();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsBusy();
        bool Validate();
        bool ApplyOptions(bool first, bool second);
        bool ApplyChanges(bool value);
        /// <summary>
        /// The nullable result allows a third outcome besides true and false.
        /// </summary>
        System.Threading.Tasks.Task<bool?> ShowModalAsync(System.Windows.Window owner, bool option);
        System.Threading.Tasks.Task<bool?> ShowModalWithResultAsync(System.Windows.Window owner, bool firstOption, bool secondOption);
        void Close();
        void Reset();
        /// <summary>
        /// Unlike the show calls, this returns a plain bool, so there is no null outcome.
        /// </summary>
        System.Threading.Tasks.Task<bool> ConfirmCloseAsync(System.Windows.Window owner);
    }
}

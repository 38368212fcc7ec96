/*
 * Declares the contract for a window behaviour: state flags read through methods, setters for
 * lock, visibility, maximize and auto-hide, a changed-handler slot, and async calls to load
 * settings, show options or prompts and confirm.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ActivationModels;
using ObjectMapping;
using NativeApi;
using Docking;
using WindowManagement2;
using uOK;
using WindowTargets;
using Results;

namespace WindowBehavior
{
    public interface IWindowBehavior
    {
        /// <summary>
        /// Like the dialog contract, these getters and setters carry SpecialName yet are called as
        /// ordinary methods.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        bool IsEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsSnapEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsLocked();
        [System.Runtime.CompilerServices.SpecialName]
        void SetLocked(bool value);
        [System.Runtime.CompilerServices.SpecialName]
        bool IsFloating();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsVisible();
        [System.Runtime.CompilerServices.SpecialName]
        void SetVisible(bool value);
        [System.Runtime.CompilerServices.SpecialName]
        bool IsMaximized();
        [System.Runtime.CompilerServices.SpecialName]
        void SetMaximized(bool value);
        [System.Runtime.CompilerServices.SpecialName]
        bool IsPinned();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsAutoHide();
        [System.Runtime.CompilerServices.SpecialName]
        void SetAutoHide(bool value);
        [System.Runtime.CompilerServices.SpecialName]
        bool IsCollapsed();
        [System.Runtime.CompilerServices.SpecialName]
        int Depth();
        [System.Runtime.CompilerServices.SpecialName]
        int Padding();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsTransparent();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsAnimated();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsResizable();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsHidden();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsFocused();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsDefault();
        [System.Runtime.CompilerServices.SpecialName]
        bool IsReadOnly();
        /// <summary>
        /// The getter and setter share one Action&lt;bool&gt; slot, so setting a handler replaces
        /// the previous one.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        Action<bool> GetChangedHandler();
        [System.Runtime.CompilerServices.SpecialName]
        void SetChangedHandler(Action<bool> handler);
        /// <summary>
        /// Loading returns an ActivationResult, not the OperationResult that the option and prompt
        /// calls use.
        /// </summary>
        Task<ActivationResult> LoadSettingsAsync();
        void Save();
        void ResetSettings();
        /// <summary>
        /// Owner defaults to null; callers check the returned OperationResult with HasError, which
        /// is true when either an exception or a message is set.
        /// </summary>
        Task<OperationResult<bool>> ShowOptionsAsync(Window owner = null);
        bool IsValid();
        Task<OperationResult<bool>> ShowPromptAsync(Window owner = null);
        void Apply();
        /// <summary>
        /// Success takes no arguments, while the error and cancel callbacks each take a string.
        /// </summary>
        void ExecuteWithCallbacks(string text, Action onSuccess, Action<string> onError, Action<string> onCanceled);
        /// <summary>
        /// Same pattern without a cancel callback.
        /// </summary>
        void ExecuteWithProgress(string text, Action onSuccess, Action<string> onError);
        /// <summary>
        /// Neither takes a text argument, unlike the two calls above.
        /// </summary>
        void ExecuteWithFallback(Action onSuccess, Action<string> onError);
        void SetEnabledState(bool value);
        Task<bool> ConfirmAsync();
    }
}

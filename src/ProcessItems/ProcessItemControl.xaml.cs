/*
 * Represents one chosen program in a settings list. The path-taking constructor stores the full
 * path and shows only its file name in the text block. Clicking the button calls the handlers that
 * the owning code attached through AddDeleteRequested. GetProcessName returns that full path, not
 * the displayed name; with no handlers attached, a click does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Runtime.CompilerServices;

namespace ProcessItems
{
    /// <summary>
    /// ProcessItemControl.xaml 的交互逻辑
    /// </summary>
    public partial class ProcessItemControl : UserControl
    {
        /// <summary>
        /// Holds the path exactly as passed to the constructor, and stays null when only the
        /// parameterless constructor runs.
        /// </summary>
        private string processName; // 进程名字段，使用字段而不是属性
        
        // 删除按钮显示条件依赖属性
        public static readonly DependencyProperty ShowDeleteButtonProperty = 
            DependencyProperty.Register(
                "ShowDeleteButton", 
                typeof(bool), 
                typeof(ProcessItemControl), 
                new PropertyMetadata(true));

        public bool ShowDeleteButton
        {
            get { return (bool)GetValue(ShowDeleteButtonProperty); }
            set { SetValue(ShowDeleteButtonProperty, value); }
        }

        // 显式实现事件的访问器
        private EventHandler deleteRequested;
        
        public void AddDeleteRequested(EventHandler handler)
        {
            // Adding without a lock: combine with a snapshot, and store the result only if the
            // field still holds that snapshot; otherwise retry with the value another thread
            // stored.
            EventHandler eventHandler = deleteRequested;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
                eventHandler = System.Threading.Interlocked.CompareExchange(ref deleteRequested, value, eventHandler2);
            } while (eventHandler != eventHandler2);
        }

        public void RemoveDeleteRequested(EventHandler handler)
        {
            EventHandler eventHandler = deleteRequested;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                // Once the last handler is removed, Delegate.Remove returns null, so a later click
                // invokes nothing.
                EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
                eventHandler = System.Threading.Interlocked.CompareExchange(ref deleteRequested, value, eventHandler2);
            } while (eventHandler != eventHandler2);
        }
        
        public string GetProcessName()
        {
            return processName;
        }
        
        private void SetProcessName(string value)
        {
            processName = value;
        }

        /// <summary>
        /// Chains to the parameterless constructor first so that InitializeComponent has created
        /// ProcessNameTextBlock before its text is set; a path of C:\Tools\app.exe shows as
        /// app.exe.
        /// </summary>
        public ProcessItemControl(string processPath) : this()
        {
            SetProcessName(processPath);
            ProcessNameTextBlock.Text = Path.GetFileName(processPath);
        }

        public ProcessItemControl()
        {
            InitializeComponent();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            deleteRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}

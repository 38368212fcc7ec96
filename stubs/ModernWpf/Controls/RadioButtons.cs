// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Lists its RadioButton children one under another as a single group; disabling it disables them.
    /// </summary>
    public class RadioButtons : ItemsControl
    {
        private readonly string groupName = "RadioButtons_" + Guid.NewGuid().ToString("N");

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            foreach (var item in Items)
            {
                if (item is RadioButton radioButton && string.IsNullOrEmpty(radioButton.GroupName))
                    radioButton.GroupName = groupName;
            }
        }
    }
}

using System;
using System.Windows.Forms;

namespace ModelBuilder.Controls
{
    /// <summary>
    /// The model's tab control. Mono's TabControl, when the page holding the focus is removed,
    /// enters itself while its selected index still counts the removed page and fails reading the
    /// selected tab; that entry is skipped.
    /// </summary>
    public class ModelTabControl : TabControl
    {
        protected override void OnEnter(EventArgs e)
        {
            if (SelectedIndex < TabCount)
                base.OnEnter(e);
        }
    }
}

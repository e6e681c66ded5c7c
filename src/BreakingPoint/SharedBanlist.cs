using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class SharedBanlist : MetroWindow
    {
        /// <summary>
        /// Message-only window. Its text is fixed in XAML and it has no actions.
        /// </summary>
        public SharedBanlist()
        {
            InitializeComponent();
        }
    }
}

/*
 * Chooses the main window's content template by finding the enclosing MainWindow and looking
 * resources up from it, so the skin supplies the templates. A group-specific template wins when
 * one exists; otherwise the generic one is used.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.Skins
{
    public class MainWindowContentTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            MainWindow win = WpfUtils.GetVisualParentOfType(container, typeof(MainWindow)) as MainWindow;
            if (win != null && ! String.IsNullOrEmpty(win.GroupToShow)) {
                // Spaces are stripped, so GroupToShow "My Group" looks up
                // "MyGroupWindowContentTemplate"; a name made only of spaces gives "" and falls
                // through to the generic template.
                String GroupKey = win.GroupToShow.Replace(" ", "");
                if (GroupKey != "") {
                    DataTemplate dt = win.TryFindResource(GroupKey + "WindowContentTemplate") as DataTemplate;
                    if (dt != null)
                        return dt;
                }
            }
            if (win == null)
                return base.SelectTemplate(item, container);
            return win.TryFindResource("MainWindowContentTemplate") as DataTemplate;
        }

        public static MainWindowContentTemplateSelector Instance = new MainWindowContentTemplateSelector();
    }
}

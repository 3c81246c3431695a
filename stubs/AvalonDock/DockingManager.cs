// Stand-in for the AvalonDock docking library, written from the program's callers: documents are
// shown as closable tabs, tools as tabs beside them, and the layout is saved as the list of the
// content ids (the ContentId property of each item) and restored through a callback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using AvalonDock.Layout;

namespace AvalonDock
{
    public class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(LayoutDocument document)
        {
            Document = document;
        }

        public LayoutDocument Document { get; }
    }

    public class DockingManager : ContentControl
    {
        public static readonly DependencyProperty DocumentsSourceProperty =
            DependencyProperty.Register(nameof(DocumentsSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d)._documents.ItemsSource = (IEnumerable)e.NewValue));

        public static readonly DependencyProperty AnchorablesSourceProperty =
            DependencyProperty.Register(nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d)._tools.ItemsSource = (IEnumerable)e.NewValue));

        public static readonly DependencyProperty ActiveContentProperty =
            DependencyProperty.Register(nameof(ActiveContent), typeof(object), typeof(DockingManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DockingManager)d).Activate(e.NewValue)));

        private readonly TabControl _documents = new TabControl();
        private readonly TabControl _tools = new TabControl { TabStripPlacement = Dock.Bottom };

        public DockingManager()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.Children.Add(_tools);
            var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(splitter, 1);
            grid.Children.Add(splitter);
            Grid.SetColumn(_documents, 2);
            grid.Children.Add(_documents);
            Content = grid;
            _documents.ItemTemplate = HeaderTemplate(true);
            _tools.ItemTemplate = HeaderTemplate(false);
            _documents.SelectionChanged += (s, e) => { if (e.OriginalSource == _documents) ActiveContent = _documents.SelectedItem; };
            _tools.SelectionChanged += (s, e) => { if (e.OriginalSource == _tools && _tools.SelectedItem != null) ActiveContent = _tools.SelectedItem; };
            AddHandler(Button.ClickEvent, new RoutedEventHandler(CloseClicked));
        }

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public IEnumerable DocumentsSource
        {
            get => (IEnumerable)GetValue(DocumentsSourceProperty);
            set => SetValue(DocumentsSourceProperty, value);
        }

        public IEnumerable AnchorablesSource
        {
            get => (IEnumerable)GetValue(AnchorablesSourceProperty);
            set => SetValue(AnchorablesSourceProperty, value);
        }

        public object ActiveContent
        {
            get => GetValue(ActiveContentProperty);
            set => SetValue(ActiveContentProperty, value);
        }

        internal IEnumerable<object> Items => (_tools.ItemsSource ?? new object[0]).Cast<object>().Concat((_documents.ItemsSource ?? new object[0]).Cast<object>());

        internal static string ContentIdOf(object item) => item?.GetType().GetProperty("ContentId")?.GetValue(item, null) as string;

        private void Activate(object content)
        {
            if (content != null && _documents.Items.Contains(content))
            {
                _documents.SelectedItem = content;
            }
            else if (content != null && _tools.Items.Contains(content))
            {
                _tools.SelectedItem = content;
            }
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is Button button) || !Equals(button.Tag, "Close"))
            {
                return;
            }

            var content = button.DataContext;
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(new LayoutDocument { Content = content, ContentId = ContentIdOf(content) }));
            e.Handled = true;
        }

        private static DataTemplate HeaderTemplate(bool closable)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
            panel.AppendChild(title);
            if (closable)
            {
                var close = new FrameworkElementFactory(typeof(Button));
                close.SetValue(ContentControl.ContentProperty, "x");
                close.SetValue(FrameworkElement.TagProperty, "Close");
                close.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
                close.SetValue(Control.PaddingProperty, new Thickness(3, 0, 3, 0));
                panel.AppendChild(close);
            }

            return new DataTemplate { VisualTree = panel };
        }
    }
}

namespace AvalonDock.Layout
{
    public class LayoutContent
    {
        public string ContentId { get; set; }

        public object Content { get; set; }
    }

    public class LayoutDocument : LayoutContent
    {
    }
}

namespace AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : EventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model)
        {
            Model = model;
        }

        public LayoutContent Model { get; }

        public object Content { get; set; }

        public bool Cancel { get; set; }
    }

    public class XmlLayoutSerializer
    {
        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            _manager = manager;
        }

        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(TextWriter writer)
        {
            var layout = new XElement("Layout",
                _manager.Items.Select(DockingManager.ContentIdOf).Where(id => id != null).Select(id => new XElement("Content", new XAttribute("ContentId", id))));
            writer.Write(layout.ToString());
        }

        /// <summary>
        /// Hands each saved content id to the callback, which supplies the content or cancels it.
        /// </summary>
        public void Deserialize(TextReader reader)
        {
            foreach (var content in XElement.Load(reader).Elements("Content"))
            {
                var args = new LayoutSerializationCallbackEventArgs(new LayoutContent { ContentId = (string)content.Attribute("ContentId") });
                LayoutSerializationCallback?.Invoke(this, args);
            }
        }
    }
}

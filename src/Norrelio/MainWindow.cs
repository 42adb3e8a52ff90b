/*
 * Builds the main window in code, with one button per plugin showing its icon and SourceTypeId. A
 * click opens the plugin's editor view, bound to a new view model, in a window owned by this one.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ElviZo.Contracts.Plugins;
using Norrelio.ViewModels;

namespace Norrelio;

/// <summary>
/// One button per plugin; each opens that plugin's editor for a new source.
/// </summary>
public class MainWindow : Window
{
    private readonly IServiceProvider _services;

    public MainWindow(IServiceProvider services, IEnumerable<ISourcePluginDefinition> plugins)
    {
        _services = services;
        Title = "Norrelio";
        SizeToContent = SizeToContent.WidthAndHeight;
        var buttons = new StackPanel { Margin = new Thickness(12) };
        foreach (var plugin in plugins)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Image { Source = ToImage(plugin.SourceImage), Width = 32, Height = 32 });
            content.Children.Add(new TextBlock { Text = plugin.SourceTypeId, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Content = content, Margin = new Thickness(4), Padding = new Thickness(8) };
            button.Click += (s, e) => OpenEditor(plugin);
            buttons.Children.Add(button);
        }
        Content = buttons;
    }

    private static BitmapImage? ToImage(byte[] png)
    {
        // An empty icon array yields no image instead of reaching the decoder.
        if (png.Length == 0) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        // OnLoad decodes the bytes during EndInit, so the image no longer needs the MemoryStream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        return image;
    }

    private void OpenEditor(ISourcePluginDefinition plugin)
    {
        // null as the source asks the plugin for a new one; BacnetWalkerPluginDefinition then
        // builds a SourceDto stamped with its own SourceTypeId.
        var viewModel = plugin.CreateEditorViewModel(_services, null);
        // EditorViewType must be a FrameworkElement with a public parameterless constructor, or
        // this line throws.
        var view = (FrameworkElement)Activator.CreateInstance(plugin.EditorViewType)!;
        view.DataContext = viewModel;
        var editor = new Window { Title = plugin.SourceTypeId, Content = view, Owner = this, Width = 900, Height = 650 };
        if (viewModel is ISourceEditorViewModel sourceEditor)
        {
            // Saving and cancelling both close the editor; for a view model that is not an
            // ISourceEditorViewModel, only the user can close the window.
            sourceEditor.Saved += editor.Close;
            sourceEditor.Cancelled += editor.Close;
        }
        editor.Show();
    }
}
